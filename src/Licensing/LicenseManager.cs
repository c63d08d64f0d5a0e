using System;
using System.Threading.Tasks;

namespace YoutubeDownloaderApp.Licensing
{
    /// <summary>
    /// Reason is only set when Allowed is false and holds the text shown in the activation dialog.
    /// </summary>
    internal sealed class LicenseCheckResult
    {
        public bool Allowed { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// 라이센스 인증/검증 흐름을 묶음:
    /// - 최초 실행 시 온라인 검증 후 로컬에 암호화 저장 (서버가 인정한 서버 시간 포함)
    /// - 오프라인 시 마지막 검증 시각 기준으로 제한된(유예) 기간만 허용
    /// - 실행 중 주기적 재검증 및 PC 변경(HWID 불일치) 즉시 차단을 담당
    /// </summary>
    internal sealed class LicenseManager : IDisposable
    {
        private const string ProgramCode = "YoutubeDownloader";
        private readonly string _programCode = ProgramCode;
        private readonly LicenseApiClient _api = new LicenseApiClient();
        private System.Windows.Forms.Timer _timer;

        /// <summary>
        /// 온라인 기준 재검증 주기 (라이센스 해지/삭제 등을 반영하는 기준).
        /// </summary>
        private static readonly TimeSpan ReVerifyInterval = TimeSpan.FromHours(6);

        /// <summary>
        /// 서버 인증 성공 후, 서버 연결이 되지 않는 오프라인 기간에 허용하는 유예 기간.
        /// 이 기간이 지나면 다시 온라인 인증을 받기 전까지 사용할 수 없다.
        /// (주기적 재검증이 오프라인 중에는 성공하지 못하므로 이 기간에 누적되어 차단된다.)
        /// </summary>
        private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);

        /// <summary>
        /// (현재 로컬 시간)이 (서버가 마지막으로 인정한 시간)보다 이 값 이상 과거로 조정되어 있으면
        /// 시계 조작으로 간주하고 차단한다.
        /// </summary>
        private static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 라이센스가 차단됐을 때(실행 중 재검증에서 거부됨) 발생.
        /// </summary>
        public event EventHandler<LicenseCheckResult> LicenseBlocked;

        /// <summary>
        /// Reads the process-wide cached ID, so repeated access does no further WMI work.
        /// </summary>
        public string Hwid => HardwareIdProvider.GetHardwareId();

        /// <summary>
        /// 최초 실행/재인증 시 라이센스를 서버에서 검증하고 로컬에 암호화 저장한다.
        /// </summary>
        public async Task<LicenseCheckResult> ActivateAsync(string licenseKey)
        {
            // No retry or grace here: a network error during activation is always reported as a
            // failure.
            var verify = await _api.VerifyAsync(_programCode, Hwid, licenseKey).ConfigureAwait(false);

            if (verify.Ok)
            {
                var state = new LicenseState
                {
                    LicenseKey = licenseKey,
                    Hwid = Hwid,
                    LastVerifiedUtc = verify.ServerTimeUtc ?? DateTime.UtcNow
                };
                LicenseStorage.Save(_programCode, state);
                return new LicenseCheckResult { Allowed = true };
            }

            if (verify.NetworkError)
            {
                return new LicenseCheckResult
                {
                    Allowed = false,
                    Reason = "서버에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도해주세요."
                };
            }

            return new LicenseCheckResult
            {
                Allowed = false,
                Reason = "인증에 실패했습니다. 인증키를 다시 확인해주세요."
            };
        }

        /// <summary>
        /// 프로그램 시작 시 호출. 저장된 라이센스를 확인하고, 온라인이면 서버로 재검증한다.
        /// 오프라인이면 마지막 검증 시각 기준 제한 기간 내에서만 허용한다.
        /// </summary>
        public async Task<LicenseCheckResult> CheckOnStartupAsync()
        {
            var state = LicenseStorage.Load(_programCode);
            if (state == null || string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                return new LicenseCheckResult
                {
                    Allowed = false,
                    Reason = "등록된 인증키가 없습니다. 인증키를 입력해주세요."
                };
            }

            // PC 변경 즉시 차단 (라이센스 파일을 복사해도 다른 PC에서는 사용 불가)
            if (!string.Equals(state.Hwid, Hwid, StringComparison.Ordinal))
            {
                return new LicenseCheckResult
                {
                    Allowed = false,
                    Reason = "이 PC에 등록된 인증 정보가 아닙니다. 다시 인증해주세요."
                };
            }

            // 시계를 과거로 되돌려 유예 기간을 연장하는 시도 차단
            if (DateTime.UtcNow < state.LastVerifiedUtc - ClockSkewTolerance)
            {
                return new LicenseCheckResult
                {
                    Allowed = false,
                    Reason = "시스템 시간이 올바르지 않습니다. 시간을 정확히 맞춘 뒤 재인증해주세요."
                };
            }

            // The periodic timer also runs this whole method, so every recheck reloads the file
            // and repeats the HWID and clock tests.
            var verify = await _api.VerifyAsync(_programCode, Hwid, state.LicenseKey).ConfigureAwait(false);

            if (verify.Ok)
            {
                state.LastVerifiedUtc = verify.ServerTimeUtc ?? DateTime.UtcNow;
                LicenseStorage.Save(_programCode, state);
                return new LicenseCheckResult { Allowed = true };
            }

            if (!verify.NetworkError)
            {
                // 네트워크가 아닌 서버의 명시적 거부(해지/만료/미일치) → 저장 정보 제거 후 차단
                LicenseStorage.Clear(_programCode);
                return new LicenseCheckResult
                {
                    Allowed = false,
                    Reason = "라이센스가 유효하지 않습니다. 관리자에게 문의해주세요."
                };
            }

            // 오프라인: 마지막 검증 시각 기준 유예 기간 내에서만 허용
            var offlineElapsed = DateTime.UtcNow - state.LastVerifiedUtc;
            if (offlineElapsed > OfflineGracePeriod)
            {
                return new LicenseCheckResult
                {
                    Allowed = false,
                    Reason = "장시간 온라인 인증이 확인되지 않았습니다. 인터넷 연결 후 재인증해주세요."
                };
            }

            return new LicenseCheckResult { Allowed = true };
        }

        /// <summary>
        /// 실행 중 주기적으로 재검증해 라이센스가 해지/삭제된 경우 차단한다.
        /// </summary>
        public void StartPeriodicRecheck()
        {
            // 6 hours is 21,600,000 ms, well within int range.
            _timer = new System.Windows.Forms.Timer
            {
                Interval = (int)ReVerifyInterval.TotalMilliseconds
            };

            // An async void handler; exceptions from the check are not caught here and surface on
            // the UI thread.
            _timer.Tick += async (s, e) =>
            {
                var result = await CheckOnStartupAsync();
                if (!result.Allowed)
                {
                    // The timer is stopped while the event is raised, so it does not keep firing
                    // while the dialog is open, and restarts once the handler returns.
                    _timer.Stop();
                    LicenseBlocked?.Invoke(this, result);
                    _timer.Start();
                }
            };

            _timer.Start();
        }

        public void Dispose()
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
