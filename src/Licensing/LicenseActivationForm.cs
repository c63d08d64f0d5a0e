/*
 * Modal dialog that shows this PC's hardware ID for copying, takes a license key and hands it to
 * the license manager for activation. A successful activation closes the dialog with
 * DialogResult.OK. A failure shows the returned reason and lets the user try again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace YoutubeDownloaderApp.Licensing
{
    internal sealed class LicenseActivationForm : Form
    {
        private readonly LicenseManager _licenseManager;

        private TextBox txtHwid;
        private Button btnCopyHwid;
        private LinkLabel lnkActivationSite;
        private TextBox txtLicenseKey;
        private Button btnActivate;
        private Label lblMessage;

        public LicenseActivationForm(LicenseManager licenseManager, string initialMessage)
        {
            _licenseManager = licenseManager;
            InitializeComponent();

            // Set after InitializeComponent because the text box exists only once the controls
            // have been created.
            txtHwid.Text = _licenseManager.Hwid;
            if (!string.IsNullOrEmpty(initialMessage))
            {
                lblMessage.Text = initialMessage;
            }
        }

        private void InitializeComponent()
        {
            this.Text = "프로그램 인증";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(420, 260);

            var lblHwid = new Label
            {
                Text = "이 PC의 HWID (인증 신청 시 필요):",
                Location = new Point(12, 15),
                AutoSize = true
            };

            txtHwid = new TextBox
            {
                Location = new Point(12, 35),
                Width = 300,
                ReadOnly = true
            };

            btnCopyHwid = new Button
            {
                Text = "복사",
                Location = new Point(320, 34),
                Width = 80
            };
            btnCopyHwid.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetText(txtHwid.Text);
                    lblMessage.ForeColor = Color.Black;
                    lblMessage.Text = "HWID가 클립보드에 복사되었습니다.";
                }
                catch
                {
                    // 클립보드 접근 실패는 무시
                }
            };

            lnkActivationSite = new LinkLabel
            {
                Text = "https://galvelin.com/sw 에서 인증키를 발급받으세요.",
                Location = new Point(12, 65),
                AutoSize = true
            };
            lnkActivationSite.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start("https://galvelin.com/sw");
                }
                catch
                {
                    // 브라우저 실행 실패는 무시 (수동으로 접속 안내는 이미 있음)
                }
            };

            var lblKey = new Label
            {
                Text = "인증키:",
                Location = new Point(12, 100),
                AutoSize = true
            };

            txtLicenseKey = new TextBox
            {
                Location = new Point(12, 120),
                Width = 300
            };

            btnActivate = new Button
            {
                Text = "인증하기",
                Location = new Point(320, 118),
                Width = 80
            };
            btnActivate.Click += BtnActivate_Click;

            lblMessage = new Label
            {
                Location = new Point(12, 155),
                Size = new Size(390, 90),
                ForeColor = Color.DarkRed
            };

            this.Controls.Add(lblHwid);
            this.Controls.Add(txtHwid);
            this.Controls.Add(btnCopyHwid);
            this.Controls.Add(lnkActivationSite);
            this.Controls.Add(lblKey);
            this.Controls.Add(txtLicenseKey);
            this.Controls.Add(btnActivate);
            this.Controls.Add(lblMessage);
        }

        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            string licenseKey = txtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                lblMessage.ForeColor = Color.DarkRed;
                lblMessage.Text = "인증키를 입력해주세요.";
                return;
            }

            // Disabled during the await so that repeated clicks cannot start parallel activations.
            // It is re-enabled only on failure, because success closes the form.
            btnActivate.Enabled = false;
            lblMessage.ForeColor = Color.Black;
            lblMessage.Text = "인증 중...";

            var result = await _licenseManager.ActivateAsync(licenseKey);
            if (result.Allowed)
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                lblMessage.ForeColor = Color.DarkRed;
                lblMessage.Text = result.Reason;
                btnActivate.Enabled = true;
            }
        }
    }
}
