using System.Threading.Tasks;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    [Collection("Licensing")]
    public class LicenseManagerTests
    {
        private readonly LicensingEnvironment _environment;

        public LicenseManagerTests(LicensingEnvironment environment)
        {
            _environment = environment;
            _environment.Reset();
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

        [Fact]
        public async Task ActivationWithKeyRefusedByServerFailsAndSavesNothing()
        {
            _environment.UseServerStandIn();
            using (var manager = new LicenseManager())
            {
                var result = await manager.ActivateAsync("ABCD-1234");

                Assert.False(result.Allowed);
                Assert.Equal("인증에 실패했습니다. 인증키를 다시 확인해주세요.", result.Reason);
                Assert.Null(LicenseStorage.Load(LicensingEnvironment.ProgramCode));
            }
        }
    }
}
