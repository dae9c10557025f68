using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Product key entry, used when the licence is renewed or has run out.  The program holds no way to
    /// validate a key, so Register reports that the key could not be validated and the dialog answers
    /// DialogResult.Cancel: the licence check stays in force.  Cancel answers DialogResult.Cancel.
    /// RegCode is the key that was typed.
    /// </summary>
    public class Registration : Form
    {
        private ExternalTrace et = new ExternalTrace();
        private bool traces;
        private bool indent = true;

        private Label promptLabel;
        private Label keyLabel;
        private TextBox keyTextBox;
        private Button registerButton;
        private Button cancelButton;

        public Registration(bool renew, bool traces)
        {
            this.traces = traces;
            if (traces) et.Trace("Registration", "module entry, renewal: " + renew.ToString());

            this.promptLabel = new Label();
            this.promptLabel.Name = "promptLabel";
            this.promptLabel.Location = new Point(12, 12);
            this.promptLabel.Size = new Size(380, 36);
            if (renew)
                this.promptLabel.Text = "Enter the new product key that you received by e-mail to renew your licence.";
            else
                this.promptLabel.Text = "Enter the product key that you received by e-mail to register IXVETRA.";

            this.keyLabel = new Label();
            this.keyLabel.Name = "keyLabel";
            this.keyLabel.Text = "Product key:";
            this.keyLabel.Location = new Point(12, 59);
            this.keyLabel.Size = new Size(80, 20);

            this.keyTextBox = new TextBox();
            this.keyTextBox.Name = "keyTextBox";
            this.keyTextBox.Location = new Point(96, 56);
            this.keyTextBox.Size = new Size(296, 20);

            this.registerButton = new Button();
            this.registerButton.Name = "registerButton";
            this.registerButton.Text = "Register";
            this.registerButton.Location = new Point(236, 90);
            this.registerButton.Size = new Size(75, 25);
            this.registerButton.Click += new EventHandler(registerButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(317, 90);
            this.cancelButton.Size = new Size(75, 25);
            // The button's DialogResult closes the modal dialog with Cancel without a handler.
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.promptLabel);
            this.Controls.Add(this.keyLabel);
            this.Controls.Add(this.keyTextBox);
            this.Controls.Add(this.registerButton);
            this.Controls.Add(this.cancelButton);

            // renew changes only the title and the prompt text.
            this.Text = renew ? "Renew Product Licence" : "Product Registration";
            this.ClientSize = new Size(404, 127);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Enter runs registerButton_Click, and Escape closes the dialog with Cancel.
            this.AcceptButton = this.registerButton;
            this.CancelButton = this.cancelButton;
        }

        /// <summary>
        /// The product key typed by the user.
        /// </summary>
        public string RegCode
        {
            // Spaces around a pasted key are dropped, so a key of only spaces reads as "".
            get { return this.keyTextBox.Text.Trim(); }
        }

        private void registerButton_Click(object sender, EventArgs e)
        {
            // there is no key validation in this program: every key is refused
            string typed = this.RegCode;
            if (traces) et.Trace(indent, "Registration: product key could not be validated", typed, ExternalTrace.WARNING);
            // An empty key and a typed key differ only in the message shown.
            if (typed.Length == 0)
                MessageBox.Show("No product key was entered, so it could not be validated.",
                    "Product key not accepted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show("The product key " + typed + " could not be validated.  The licence was not changed.",
                    "Product key not accepted", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Both branches answer Cancel, and so does the Cancel button. A caller gets no OK from
            // this dialog, and the licence state is left as it was.
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
