/*
 * Shows caller-supplied licence status text in a fixed dialog with one OK button, which is both
 * the accept and the cancel button, so the result is always DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Shows the licence status text (days left before renewal or purchase is required).
    /// </summary>
    public class DaysLeft : Form
    {
        private Label statusLabel;
        private Button okButton;

        /// <summary>
        /// The text is shown exactly as passed, so the caller composes the whole wording, including
        /// any day count.
        /// </summary>
        public DaysLeft(string text)
        {
            this.statusLabel = new Label();
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Location = new Point(12, 12);
            // The label is 370x90 and does not scroll; longer text is cut off.
            this.statusLabel.Size = new Size(370, 90);
            this.statusLabel.Text = text;

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(307, 110);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;

            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.okButton);

            this.Text = "License Expiration Status";
            this.ClientSize = new Size(394, 147);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Enter and Esc both act as the OK button.
            this.AcceptButton = this.okButton;
            this.CancelButton = this.okButton;
        }
    }
}
