using System.Drawing;
using System.Windows.Forms;

namespace YoutubeDownloaderApp
{
    /// <summary>
    /// The main window; Program runs it only after the license check has passed.
    /// </summary>
    internal sealed class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = Application.ProductName;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(800, 450);
        }
    }
}
