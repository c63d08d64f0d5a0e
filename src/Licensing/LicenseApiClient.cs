/*
 * Posts a program code, hardware ID and license key as form data to a verification endpoint and
 * turns the JSON reply into a LicenseVerifyResult. Transient transport failures are retried with
 * growing delays. When attempts run out, or on any other exception, the result is marked as a
 * network error, so callers can tell "no answer" apart from "answer was no". A reply that arrives
 * but cannot be parsed, or lacks ok: true, comes back as a rejection with NetworkError false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace YoutubeDownloaderApp.Licensing
{
    /// <summary>
    /// Ok is true only when the reply's "ok" field is the JSON literal true. Status, TimeSource and
    /// ServerTimeUtc are filled only in that case, and Message only on a rejection.
    /// </summary>
    internal sealed class LicenseVerifyResult
    {
        public bool Ok { get; set; }
        public string Status { get; set; }
        public DateTime? ServerTimeUtc { get; set; }
        public string TimeSource { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// 네트워크/타임아웃 등으로 서버 응답 자체를 받지 못한 경우 true.
        /// (애플리케이션이 이 경우에만 오프라인 허용 정책을 적용)
        /// </summary>
        public bool NetworkError { get; set; }
    }

    internal sealed class LicenseApiClient
    {
        private const string VerifyUrl = "https://galvelin.com/swapi/verify";
        /// <summary>
        /// The LICENSE_VERIFY_URL environment variable, when set, replaces the built-in endpoint;
        /// it is read once per client instance.
        /// </summary>
        private readonly string _verifyUrl = Environment.GetEnvironmentVariable("LICENSE_VERIFY_URL") ?? VerifyUrl;
        private readonly HttpClient _http;

        public LicenseApiClient()
        {
            // Each request times out after 8 seconds. HttpClient reports a timeout as
            // TaskCanceledException, which IsTransientError treats as retryable.
            _http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
        }

        /// <summary>
        /// 일시적인 네트워크 원인으로 인한 실패를 안정적으로 처리하기 위해
        /// 지수 백오프 방식(총 재시도 횟수 지정 가능)으로 재시도한다.
        /// </summary>
        public async Task<LicenseVerifyResult> VerifyAsync(string programCode, string hwid, string licenseKey, int maxAttempts = 3)
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("program_code", programCode),
                new KeyValuePair<string, string>("hwid", hwid),
                new KeyValuePair<string, string>("license_key", licenseKey),
            };

            // With the default maxAttempts of 3, attempts 1 and 2 may fail transiently and then
            // wait 1 s and 2 s. A third failure no longer passes the filter and reaches the last
            // catch, so there are at most three requests and 3 s of waiting.
            int attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    // The content is rebuilt on each attempt because the using block disposes it
                    // after every request.
                    using (var content = new FormUrlEncodedContent(form))
                    {
                        // The HTTP status code is not checked; the body is parsed whatever the
                        // status, so an error page becomes a rejection rather than a network
                        // error.
                        var response = await _http.PostAsync(_verifyUrl, content).ConfigureAwait(false);
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return ParseResponse(body);
                    }
                }
                catch (Exception ex) when (IsTransientError(ex) && attempt < maxAttempts)
                {
                    // 지수적으로 증가하는 대기 시간: 1초, 2초, 4초...
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                    await Task.Delay(delay).ConfigureAwait(false);
                    continue;
                }
                catch (Exception)
                {
                    return new LicenseVerifyResult { Ok = false, NetworkError = true };
                }
            }
        }

        private static bool IsTransientError(Exception ex)
        {
            return ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is TimeoutException;
        }

        private static LicenseVerifyResult ParseResponse(string body)
        {
            try
            {
                using (var doc = JsonDocument.Parse(body))
                {
                    var root = doc.RootElement;

                    if (root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True)
                    {
                        DateTime? serverTime = null;
                        // GetString throws if server_time is not a JSON string, and the outer
                        // catch then turns the whole reply into a rejection. A string without an
                        // offset is taken as UTC. An unparsable string just leaves ServerTimeUtc
                        // null.
                        if (root.TryGetProperty("server_time", out var st) &&
                            DateTime.TryParse(st.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                        {
                            serverTime = parsed;
                        }

                        return new LicenseVerifyResult
                        {
                            Ok = true,
                            Status = root.TryGetProperty("status", out var status) ? status.GetString() : null,
                            TimeSource = root.TryGetProperty("time_source", out var ts) ? ts.GetString() : null,
                            ServerTimeUtc = serverTime,
                        };
                    }

                    return new LicenseVerifyResult
                    {
                        Ok = false,
                        Message = root.TryGetProperty("message", out var msg) ? msg.GetString() : null
                    };
                }
            }
            catch
            {
                // Invalid JSON, or a field of the wrong type, ends here as a rejection with
                // NetworkError false.
                return new LicenseVerifyResult { Ok = false };
            }
        }
    }
}
