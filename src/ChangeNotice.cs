/*
 * Builds a fixed notice that names one changed file and asks the user to lock it into My Vault.
 * Its single OK button is both the accept and the cancel button, so every way of closing it gives
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Tells the user that a watched file has changed and is not protected.
    /// </summary>
    public class ChangeNotice : Form
    {
        private Label messageLabel;
        private Button okButton;

        /// <summary>
        /// The path is inserted as given; a null path concatenates as an empty string.
        /// </summary>
        public ChangeNotice(string file)
        {
            this.messageLabel = new Label();
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Size = new Size(400, 110);
            // A long path wraps inside the fixed 400x110 label, and anything beyond its height is
            // cut off.
            this.messageLabel.Text =
                "The watched file\n\n" + file + "\n\n" +
                "has changed and is not protected.  Lock it into My Vault to protect it.";

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(337, 130);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;

            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);

            this.Text = "Watched File Changed";
            this.ClientSize = new Size(424, 167);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Enter and Esc both close the notice through the OK button.
            this.AcceptButton = this.okButton;
            this.CancelButton = this.okButton;
        }
    }
}
