using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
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

        [Fact]
        public async Task ActivationWithServerUnreachableAsksToCheckConnection()
        {
            // Without UseServerStandIn, the dead port from Reset makes the connection fail.
            using (var manager = new LicenseManager())
            {
                var result = await manager.ActivateAsync("ABCD-1234");

                Assert.False(result.Allowed);
                Assert.Equal("서버에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도해주세요.", result.Reason);
            }
        }

        [Fact]
        public async Task StartupBlocksLicenseSavedOnAnotherPc()
        {
            using (var manager = new LicenseManager())
            {
                // Saved after the manager exists, with an HWID that differs from manager.Hwid.
                Save("0000-0000-0000-0000-0000-0000-0000-0000", DateTime.UtcNow);

                var result = await manager.CheckOnStartupAsync();

                Assert.False(result.Allowed);
                Assert.Equal("이 PC에 등록된 인증 정보가 아닙니다. 다시 인증해주세요.", result.Reason);
            }
        }

        [Fact]
        public async Task StartupBlocksClockSetBeforeLastVerification()
        {
            using (var manager = new LicenseManager())
            {
                // A last verification 10 minutes in the future makes the clock look as if it was
                // set back.
                Save(manager.Hwid, DateTime.UtcNow.AddMinutes(10));

                var result = await manager.CheckOnStartupAsync();

                Assert.False(result.Allowed);
                Assert.Equal("시스템 시간이 올바르지 않습니다. 시간을 정확히 맞춘 뒤 재인증해주세요.", result.Reason);
            }
        }

        [Fact]
        public async Task StartupWithLicenseRefusedByServerBlocksAndClearsIt()
        {
            _environment.UseServerStandIn();
            using (var manager = new LicenseManager())
            {
                // This machine's HWID and the current time, so only the server's refusal can block
                // it.
                Save(manager.Hwid, DateTime.UtcNow);

                var result = await manager.CheckOnStartupAsync();

                Assert.False(result.Allowed);
                Assert.Equal("라이센스가 유효하지 않습니다. 관리자에게 문의해주세요.", result.Reason);
                // A refusal at startup also deletes the saved license.
                Assert.Null(LicenseStorage.Load(LicensingEnvironment.ProgramCode));
            }
        }

        [Fact]
        public async Task StartupOfflineIsAllowedOnlyWithinGracePeriod()
        {
            using (var manager = new LicenseManager())
            {
                // The server is unreachable here, so only the offline grace period decides: 6 days
                // ago is allowed.
                Save(manager.Hwid, DateTime.UtcNow.AddDays(-6));
                Assert.True((await manager.CheckOnStartupAsync()).Allowed);

                // 8 days ago is refused, so the grace limit lies somewhere between 6 and 8 days.
                Save(manager.Hwid, DateTime.UtcNow.AddDays(-8));
                var result = await manager.CheckOnStartupAsync();

                Assert.False(result.Allowed);
                Assert.Equal("장시간 온라인 인증이 확인되지 않았습니다. 인터넷 연결 후 재인증해주세요.", result.Reason);
            }
        }

        [Fact]
        public void RecheckEverySixHoursRaisesBlockedAndKeepsRunning()
        {
            using (var manager = new LicenseManager())
            {
                LicenseCheckResult blocked = null;
                manager.LicenseBlocked += (s, e) => blocked = e;
                manager.StartPeriodicRecheck();
                // Timer here is System.Windows.Forms.Timer, because System.Threading is not
                // imported.
                var timer = (Timer)typeof(LicenseManager).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);

                // Calls the protected OnTick directly to raise Tick at once instead of waiting six
                // hours; blocked is read right after, so the no-license result must be raised
                // before this returns.
                typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty });

                // 6 hours is 21,600,000 ms.
                Assert.Equal(TimeSpan.FromHours(6).TotalMilliseconds, timer.Interval);
                Assert.Equal("등록된 인증키가 없습니다. 인증키를 입력해주세요.", blocked?.Reason);
                // Blocking raises the event but leaves the timer running.
                Assert.True(timer.Enabled);
            }
        }

        /// <summary>
        /// Writes a state with a fixed key, bypassing LicenseManager, so each test can choose the
        /// HWID and time.
        /// </summary>
        private static void Save(string hwid, DateTime lastVerifiedUtc)
        {
            LicenseStorage.Save(LicensingEnvironment.ProgramCode, new LicenseState
            {
                LicenseKey = "ABCD-1234",
                Hwid = hwid,
                LastVerifiedUtc = lastVerifiedUtc
            });
        }
    }
}
