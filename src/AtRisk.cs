/*
 * A fixed notice holding a literal multi-paragraph message and one OK button, which is both the
 * accept and the cancel button, so Enter, Esc or a click close it with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Reminds the user that unprotected files sit in the WatchFolder and tells how to lock them.
    /// </summary>
    public class AtRisk : Form
    {
        private Label messageLabel;
        private Button okButton;

        public AtRisk()
        {
            this.messageLabel = new Label();
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Location = new Point(12, 12);
            // The 400x110 label wraps the text; each "\n\n" starts a new paragraph, and text
            // beyond the label's height is not shown.
            this.messageLabel.Size = new Size(400, 110);
            // The quoted menu item wording is a literal and does not follow the menu's actual
            // text.
            this.messageLabel.Text =
                "There are unprotected files in your WatchFolder.\n\n" +
                "To lock them all, right-click the IXVETRA icon and choose the first item of the menu " +
                "(\"files at risk, click to lock them\").\n\n" +
                "To choose one file to lock, double-click the IXVETRA icon and pick it from the list.";

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            // The button's right edge, 337 + 75 = 412, lines up with the label's edge, 12 + 400.
            // The client width of 424 leaves a 12-pixel margin.
            this.okButton.Location = new Point(337, 130);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;

            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);

            this.Text = "Files at Risk";
            this.ClientSize = new Size(424, 167);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.okButton;
        }
    }
}
