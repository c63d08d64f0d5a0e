using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    /// <summary>
    /// Points the per-user folder (ApplicationData under Mono) at a temporary folder, so no test
    /// touches the real user's saved license, and starts the license server's stand-in from stubs/
    /// on a loopback port.
    /// </summary>
    public sealed class LicensingEnvironment : IDisposable
    {
        internal static readonly string ProgramCode = (string)typeof(LicenseManager)
            .GetField("ProgramCode", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        internal static string LicenseFile => (string)typeof(LicenseStorage)
            .GetMethod("GetFilePath", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { ProgramCode });

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _server;
        private readonly int _serverPort = FreePort();
        private readonly int _deadPort = FreePort();

        public LicensingEnvironment()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);

            _server = Process.Start(new ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServerStub.exe"), _serverPort.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _server.StandardOutput.ReadLine(); // printed once it listens
        }

        /// <summary>
        /// Called by each test class's constructor: every test starts with no saved license, and the
        /// managers it creates verify with a loopback port where nothing listens.
        /// </summary>
        internal void Reset()
        {
            LicenseStorage.Clear(ProgramCode);
            PointVerifyUrlAt(_deadPort);
        }

        /// <summary>Managers created after this verify with the stand-in, which refuses every key.</summary>
        internal void UseServerStandIn()
        {
            PointVerifyUrlAt(_serverPort);
        }

        private static void PointVerifyUrlAt(int port)
        {
            Environment.SetEnvironmentVariable("LICENSE_VERIFY_URL", $"http://127.0.0.1:{port}/swapi/verify");
        }

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(_folder, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [CollectionDefinition("Licensing")]
    public sealed class LicensingCollection : ICollectionFixture<LicensingEnvironment>
    {
    }
}
