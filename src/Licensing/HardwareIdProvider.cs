/*
 * Derives a stable machine identifier by reading processor, baseboard and disk identifiers through
 * WMI, joining them, hashing the result with SHA-256 and formatting part of the hash as grouped
 * hex. The value is computed on the first call and kept in a static field, so later calls skip the
 * WMI queries. If none of the three identifiers can be read, the machine name and user name are
 * hashed instead, so the result then also changes with the user account.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace YoutubeDownloaderApp.Licensing
{
    internal static class HardwareIdProvider
    {
        /// <summary>
        /// Holds the formatted ID after the first call; null means it has not been computed yet.
        /// </summary>
        private static string _cached;

        public static string GetHardwareId()
        {
            if (_cached != null)
            {
                return _cached;
            }

            string processorId = GetWmiProperty("Win32_Processor", "ProcessorId");
            string boardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
            string diskSerial = GetWmiProperty("Win32_DiskDrive", "SerialNumber");
            // Empty parts keep their slot, so a machine with no disk serial gives "P|B|". The
            // position of each identifier in the hashed string therefore stays fixed.
            string data = string.Join("|", new[] { processorId, boardSerial, diskSerial });

            // 어떤 항목도 읽지 못한 경우 머신/사용자명으로 대체
            if (string.IsNullOrWhiteSpace(processorId) && string.IsNullOrWhiteSpace(boardSerial) && string.IsNullOrWhiteSpace(diskSerial))
            {
                data = Environment.MachineName + "|" + Environment.UserName;
            }

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data));
                _cached = FormatAsGroups(hash);
            }

            return _cached;
        }

        private static string GetWmiProperty(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                {
                    // Returns the first instance with a non-blank value. On a machine with several
                    // disks, only the first one that reports a serial counts.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var value = obj[property]?.ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value.Trim();
                        }
                    }
                }
            }
            catch
            {
                // WMI 조회 실패 시 빈 문자열 (다른 식별자로 대체)
            }

            return string.Empty;
        }

        /// <summary>
        /// 해시의 앞 32자 hex를 4글자씩 하이픈으로 구분해 표시하기 쉽게 만든다.
        /// 예: 1A2B-3C4D-5E6F-7A8B-9C0D-1E2F-3A4B-5C6D
        /// </summary>
        private static string FormatAsGroups(byte[] hash)
        {
            // SHA-256 yields 32 bytes, or 64 hex digits. Keeping 32 digits gives 8 groups of 4
            // joined by 7 hyphens, 39 characters in all.
            string hex = BitConverter.ToString(hash).Replace("-", "").Substring(0, 32).ToUpperInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < hex.Length; i += 4)
            {
                if (i > 0) sb.Append('-');
                sb.Append(hex, i, 4);
            }
            return sb.ToString();
        }
    }
}
