using System;
using System.Windows.Forms;
using YoutubeDownloaderApp.Licensing;

namespace YoutubeDownloaderApp
{
    /// <summary>
    /// Startup blocks on the license check before any form exists, so the main window only opens
    /// once a check or the activation dialog has succeeded.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var licenseManager = new LicenseManager();

            // 시작 시 1회 검증
            var initial = licenseManager.CheckOnStartupAsync().GetAwaiter().GetResult();
            if (!initial.Allowed)
            {
                // A failed startup check gives the user one activation dialog; cancelling it
                // disposes the manager and returns without ever showing the main form.
                if (!EnsureLicensedOrExit(licenseManager, initial.Reason))
                {
                    licenseManager.Dispose();
                    return;
                }
            }

            // 실행 중 주기 재검증에 차단이 감지되면 즉시 종료
            licenseManager.LicenseBlocked += (s, e) =>
            {
                // Raised from the timer's Tick on the UI thread, so the modal dialog can be shown
                // directly; a cancelled dialog ends the message loop.
                if (!EnsureLicensedOrExit(licenseManager, e.Reason))
                {
                    Application.Exit();
                }
            };
            // Started only after the first check passes, so the first recheck comes one full
            // interval after launch.
            licenseManager.StartPeriodicRecheck();

            Application.Run(new Form1());

            licenseManager.Dispose();
        }

        /// <summary>
        /// 인증 폼을 모달로 띄워서 사용자가 성공적으로 인증할 때까지 또는 취소할 때까지 대기한다.
        /// </summary>
        private static bool EnsureLicensedOrExit(LicenseManager licenseManager, string reason)
        {
            using (var frm = new LicenseActivationForm(licenseManager, reason))
            {
                return frm.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
