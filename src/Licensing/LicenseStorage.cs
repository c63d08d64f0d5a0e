/*
 * Persists one LicenseState per program code as DPAPI-encrypted JSON under the user's roaming
 * application-data folder. Save serializes the state, encrypts it with a fixed entropy value and
 * overwrites the file; Load reverses those steps. Load returns null for a missing, unreadable or
 * undecryptable file, so callers treat all of these as not activated. Clear deletes the file and
 * ignores failures.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace YoutubeDownloaderApp.Licensing
{
    /// <summary>
    /// 라이센스 정보를 DPAPI(CurrentUser 범위)로 암호화해 로컬에 저장한다.
    /// 평문 저장이 아니므로 파일을 임의로 위조/복사해도 현재 사용자 계정에서만 복호화된다.
    /// </summary>
    internal static class LicenseStorage
    {
        // 애플리케이션 식별용 엔트로피(동일 사용자 범위 식별자)
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("YoutubeDownloaderApp.License.v1");

        /// <summary>
        /// Builds ApplicationData\LicenseClientApp\&lt;sanitized code&gt;\license.dat, so each
        /// program code gets its own folder.
        /// </summary>
        private static string GetFilePath(string programCode)
        {
            string fileName = SanitizeForPath(programCode);
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LicenseClientApp",
                fileName);
            return Path.Combine(folder, "license.dat");
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', so "a/b" becomes "a_b".
        /// Null or blank input becomes "_".
        /// </summary>
        private static string SanitizeForPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "_";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }
            return sb.ToString();
        }

        public static LicenseState Load(string programCode)
        {
            try
            {
                string path = GetFilePath(programCode);
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] encrypted = File.ReadAllBytes(path);
                // Decryption needs the same entropy and CurrentUser scope that Save used. A file
                // written under another user account fails here and falls through to the catch.
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                return JsonSerializer.Deserialize<LicenseState>(json);
            }
            catch
            {
                // 파일 손상/복호화 실패 시 재인증 필요 상태로 간주
                return null;
            }
        }

        /// <summary>
        /// Unlike Load and Clear, Save lets I/O and encryption failures propagate to the caller.
        /// </summary>
        public static void Save(string programCode, LicenseState state)
        {
            string path = GetFilePath(programCode);
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string json = JsonSerializer.Serialize(state);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, encrypted);
        }

        public static void Clear(string programCode)
        {
            try
            {
                string path = GetFilePath(programCode);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
