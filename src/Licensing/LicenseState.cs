using System;

namespace YoutubeDownloaderApp.Licensing
{
    /// <summary>
    /// Serialized as JSON by LicenseStorage, so renaming a property makes existing saved files load
    /// without that value.
    /// </summary>
    internal sealed class LicenseState
    {
        public string LicenseKey { get; set; }

        /// <summary>
        /// 사용자가 인증키를 저장할 때 기록한 HWID.
        /// 실행 시 현재 PC의 HWID와 다르면 임의 복사된 라이센스로 간주한다.
        /// </summary>
        public string Hwid { get; set; }

        /// <summary>
        /// 서버에서 마지막으로 정상 확인된 서버 시간(UTC).
        /// 오프라인 실행 허용 기간을 계산할 때 사용한다.
        /// </summary>
        public DateTime LastVerifiedUtc { get; set; }
    }
}
