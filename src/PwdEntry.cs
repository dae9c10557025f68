/*
 * Builds a fixed-size password prompt entirely in code: a label showing the caller's prompt, a
 * masked text box and OK/Cancel buttons. Each button's DialogResult closes the form with that
 * result when it is shown with ShowDialog, and AcceptButton/CancelButton tie the Enter and Escape
 * keys to those buttons. The click handlers only add trace entries when traces is set. The caller
 * reads the typed text through Password once the dialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Masked password entry.  OK answers DialogResult.OK and Password holds what was typed;
    /// Cancel answers DialogResult.Cancel.
    /// </summary>
    public class PwdEntry : Form
    {
        ExternalTrace et = new ExternalTrace();
        private bool traces;

        private Label promptLabel;
        private TextBox passwordTextBox;
        private Button okButton;
        private Button cancelButton;

        public PwdEntry(string prompt, bool traces)
        {
            this.traces = traces;
            if (traces)
                et.Trace("PwdEntry", "password requested: " + prompt);

            this.promptLabel = new Label();
            this.promptLabel.Name = "promptLabel";
            this.promptLabel.Location = new Point(12, 12);
            this.promptLabel.Size = new Size(310, 36);
            this.promptLabel.Text = prompt;

            this.passwordTextBox = new TextBox();
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Location = new Point(12, 52);
            this.passwordTextBox.Size = new Size(310, 20);
            // The mask only changes what is drawn; Text still holds the real characters, which is
            // what Password returns.
            this.passwordTextBox.PasswordChar = '*';

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(166, 86);
            this.okButton.Size = new Size(75, 25);
            // Setting DialogResult here is what ends the modal dialog; okButton_Click only traces
            // and does not close the form itself.
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Click += new EventHandler(this.okButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(247, 86);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);

            this.Controls.Add(this.promptLabel);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "Password Required";
            this.ClientSize = new Size(334, 123);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            // Puts the caret in the text box when the form opens, so the user can type at once and
            // press Enter to accept.
            this.ActiveControl = this.passwordTextBox;
        }

        /// <summary>
        /// The password typed by the user.
        /// </summary>
        public string Password
        {
            // Reads the text box live, so the value is whatever was typed when the caller asks,
            // with no copy kept on the form.
            get { return this.passwordTextBox.Text; }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            if (traces)
                et.Trace("PwdEntry", "password entered, OK");
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            if (traces)
                et.Trace("PwdEntry", "password entry cancelled");
        }
    }
}
