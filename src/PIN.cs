/*
 * Builds a small fixed dialog that masks typed input and exposes it through PINcode. OK is the
 * accept button and returns DialogResult.OK; Cancel is the cancel button and returns
 * DialogResult.Cancel. Focus starts in the input box, so the user can type at once and press
 * Enter.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Masked PIN entry.  OK answers DialogResult.OK and PINcode holds what was typed;
    /// Cancel answers DialogResult.Cancel.
    /// </summary>
    public class PIN : Form
    {
        private Label promptLabel;
        private TextBox pinTextBox;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// The parameterless form chains to the prompt constructor with a default prompt.
        /// </summary>
        public PIN()
            : this("Enter your PIN code")
        {
        }

        public PIN(string prompt)
        {
            this.promptLabel = new Label();
            this.promptLabel.Name = "promptLabel";
            this.promptLabel.Location = new Point(12, 12);
            // The 290x36 label leaves room for a prompt that wraps onto two lines.
            this.promptLabel.Size = new Size(290, 36);
            this.promptLabel.Text = prompt;

            this.pinTextBox = new TextBox();
            this.pinTextBox.Name = "pinTextBox";
            this.pinTextBox.Location = new Point(12, 52);
            this.pinTextBox.Size = new Size(290, 20);
            // Each typed character shows as '*'; the real text stays in the box.
            this.pinTextBox.PasswordChar = '*';

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(146, 86);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(227, 86);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.promptLabel);
            this.Controls.Add(this.pinTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "PIN Code";
            this.ClientSize = new Size(314, 123);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Enter presses OK and Esc presses Cancel, and typing goes straight into the masked
            // box.
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ActiveControl = this.pinTextBox;
        }

        /// <summary>
        /// The PIN code typed by the user.
        /// </summary>
        public string PINcode
        {
            // The text box is read on each access, so the property also returns the typed text
            // after Cancel, or "" when nothing was typed. Only DialogResult tells which button
            // closed the dialog.
            get { return this.pinTextBox.Text; }
        }
    }
}
