/*
 * Checks that the hardware ID has the form of eight dash-separated groups of four uppercase hex
 * digits and that two calls return the same string.
 */
using System.Text.RegularExpressions;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    public class HardwareIdProviderTests
    {
        [Fact]
        public void HardwareIdIsEightGroupsOfFourHexDigitsAndStable()
        {
            string hwid = HardwareIdProvider.GetHardwareId();

            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){7}$"), hwid);
            Assert.Equal(hwid, HardwareIdProvider.GetHardwareId());
        }
    }
}
