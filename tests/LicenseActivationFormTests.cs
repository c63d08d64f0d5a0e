/*
 * Drives the activation window without clicking by hand. Each test builds a LicenseManager and
 * opens the form on it, then reads the form's private controls by reflection and checks what they
 * show. The constructor's Reset runs before every test, so nothing is saved and any verify request
 * would go to a port where nothing listens.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using YoutubeDownloaderApp.Licensing;

namespace App.Tests
{
    /// <summary>
    /// Needs a display: .ci/run runs the tests under xvfb-run.
    /// </summary>
    [Collection("Licensing")]
    public class LicenseActivationFormTests
    {
        /// <summary>
        /// Same text LicenseManagerTests expects as the startup reason when no license is saved;
        /// the form is expected to show it unchanged.
        /// </summary>
        private const string Reason = "등록된 인증키가 없습니다. 인증키를 입력해주세요.";

        public LicenseActivationFormTests(LicensingEnvironment environment)
        {
            // Clears the saved license and points verification at a dead loopback port.
            environment.Reset();
        }

        [Fact]
        public void ShowsHardwareIdAndReason()
        {
            using (var manager = new LicenseManager())
            using (var form = Open(manager))
            {
                Assert.Equal(manager.Hwid, Control<TextBox>(form, "txtHwid").Text);
                Assert.Equal(Reason, Control<Label>(form, "lblMessage").Text);
            }
        }

        [Fact]
        public void CopyPutsHardwareIdOnClipboard()
        {
            using (var manager = new LicenseManager())
            using (var form = Open(manager))
            {
                Control<Button>(form, "btnCopyHwid").PerformClick();

                Assert.Equal(manager.Hwid, Clipboard.GetText());
                Assert.Equal("HWID가 클립보드에 복사되었습니다.", Control<Label>(form, "lblMessage").Text);
            }
        }

        [Fact]
        public void ActivateWithEmptyKeyAsksForKeyAndSendsNothing()
        {
            using (var manager = new LicenseManager())
            using (var form = Open(manager))
            {
                var activate = Control<Button>(form, "btnActivate");
                activate.PerformClick();

                Assert.Equal("인증키를 입력해주세요.", Control<Label>(form, "lblMessage").Text);
                Assert.True(activate.Enabled); // a sent request disables the button
            }
        }

        private static LicenseActivationForm Open(LicenseManager manager)
        {
            var form = new LicenseActivationForm(manager, Reason);
            // Show returns at once, unlike ShowDialog, so the test can go on to drive the form;
            // the using block disposes it.
            form.Show();
            return form;
        }

        private static T Control<T>(Form form, string field) where T : Control
        {
            // If a control field is renamed, GetField gives null and this line throws
            // NullReferenceException rather than failing an assertion.
            return (T)typeof(LicenseActivationForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
