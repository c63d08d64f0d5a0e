using System.Threading.Tasks;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    [Collection("Licensing")]
    public class LicenseManagerTests
    {
        public LicenseManagerTests(LicensingEnvironment environment)
        {
            environment.Reset();
        }

        [Fact]
        public async Task StartupWithoutSavedLicenseAsksForKey()
        {
            using (var manager = new LicenseManager())
            {
                var result = await manager.CheckOnStartupAsync();

                Assert.False(result.Allowed);
                Assert.Equal("등록된 인증키가 없습니다. 인증키를 입력해주세요.", result.Reason);
            }
        }
    }
}
