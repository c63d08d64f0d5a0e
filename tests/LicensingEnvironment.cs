using System;
using System.IO;
using System.Reflection;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    /// <summary>
    /// Points the per-user folder (ApplicationData under Mono) at a temporary folder, so no test
    /// touches the real user's saved license.
    /// </summary>
    public sealed class LicensingEnvironment : IDisposable
    {
        internal static readonly string ProgramCode = (string)typeof(LicenseManager)
            .GetField("ProgramCode", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LicensingEnvironment()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        }

        /// <summary>Called by each test class's constructor: every test starts with no saved license.</summary>
        internal void Reset()
        {
            LicenseStorage.Clear(ProgramCode);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }

    [CollectionDefinition("Licensing")]
    public sealed class LicensingCollection : ICollectionFixture<LicensingEnvironment>
    {
    }
}
