/*
 * Checks that a saved license state loads back field for field, that the file does not hold the
 * key as readable text, and that a file which cannot be read back gives null instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    [Collection("Licensing")]
    public class LicenseStorageTests
    {
        /// <summary>
        /// Read by the fixture from LicenseManager's private constant, so storage uses the same
        /// name as the manager.
        /// </summary>
        private static readonly string Code = LicensingEnvironment.ProgramCode;

        public LicenseStorageTests(LicensingEnvironment environment)
        {
            environment.Reset();
        }

        [Fact]
        public void SavedLicenseLoadsBackAndIsNotStoredAsPlainText()
        {
            var saved = new LicenseState
            {
                LicenseKey = "ABCD-1234-EFGH",
                Hwid = "1A2B-3C4D-5E6F-7A8B-9C0D-1E2F-3A4B-5C6D",
                LastVerifiedUtc = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc)
            };
            LicenseStorage.Save(Code, saved);

            var loaded = LicenseStorage.Load(Code);

            Assert.Equal(saved.LicenseKey, loaded.LicenseKey);
            Assert.Equal(saved.Hwid, loaded.Hwid);
            Assert.Equal(saved.LastVerifiedUtc, loaded.LastVerifiedUtc);
            // Only checks that the key string is absent from the bytes read as UTF-8.
            Assert.DoesNotContain(saved.LicenseKey, Encoding.UTF8.GetString(File.ReadAllBytes(LicensingEnvironment.LicenseFile)));
        }

        [Fact]
        public void DamagedFileLoadsAsNoLicense()
        {
            // WriteAllBytes does not create missing folders, and the temporary config folder may
            // not have the license folder yet.
            Directory.CreateDirectory(Path.GetDirectoryName(LicensingEnvironment.LicenseFile));
            File.WriteAllBytes(LicensingEnvironment.LicenseFile, Encoding.UTF8.GetBytes("not encrypted"));

            Assert.Null(LicenseStorage.Load(Code));
        }
    }
}
