using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// A small modeless progress window: a progress bar (0..100), a status line and a percent line.
    /// SetupAndShow shows it, ShowProgress updates it while the caller's loop runs, Finish closes it.
    /// </summary>
    public class ProgressForm : Form
    {
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label percentLabel;

        public ProgressForm()
        {
            this.Text = "";
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ControlBox = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(380, 92);

            statusLabel = new Label();
            statusLabel.Name = "statusLabel";
            statusLabel.Text = "";
            statusLabel.AutoEllipsis = true;
            statusLabel.Location = new Point(12, 10);
            statusLabel.Size = new Size(356, 20);

            progressBar = new ProgressBar();
            progressBar.Name = "progressBar";
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Location = new Point(12, 34);
            progressBar.Size = new Size(356, 22);

            percentLabel = new Label();
            percentLabel.Name = "percentLabel";
            percentLabel.Text = "";
            percentLabel.TextAlign = ContentAlignment.MiddleRight;
            percentLabel.Location = new Point(12, 62);
            percentLabel.Size = new Size(356, 20);

            this.Controls.Add(statusLabel);
            this.Controls.Add(progressBar);
            this.Controls.Add(percentLabel);
        }

        /// <summary>
        /// Shows the window with caption as its title. topMost keeps it above other windows;
        /// showPercent shows the percent line under the bar. The owner is used only when it is
        /// already visible (Form1 scans from its constructor, before it is shown).
        /// </summary>
        public void SetupAndShow(Form owner, string caption, bool topMost, bool showPercent)
        {
            this.Text = caption ?? "";
            this.TopMost = topMost;
            percentLabel.Visible = showPercent;
            progressBar.Value = 0;
            statusLabel.Text = "";
            percentLabel.Text = "";

            if (owner != null && !owner.IsDisposed && owner.Visible)
                this.Show(owner);
            else
                this.Show();

            this.Refresh();
            Application.DoEvents();
        }

        /// <summary>
        /// Sets the bar to fraction (clamped to 0..1) and the two lines to status and percent,
        /// and lets the window paint while the caller keeps working.
        /// </summary>
        public void ShowProgress(double fraction, string status, string percent)
        {
            if (this.IsDisposed)
                return;

            if (double.IsNaN(fraction) || fraction < 0.0)
                fraction = 0.0;
            else if (fraction > 1.0)
                fraction = 1.0;

            progressBar.Value = (int)Math.Round(fraction * 100.0);
            statusLabel.Text = status ?? "";
            percentLabel.Text = percent ?? "";

            this.Refresh();
            Application.DoEvents();
        }

        /// <summary>
        /// Closes and disposes the window; calling it again does nothing.
        /// </summary>
        public void Finish()
        {
            if (this.IsDisposed)
                return;
            this.Close();
            this.Dispose();
        }
    }
}
