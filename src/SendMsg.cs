using System;
using System.Drawing;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Composes and sends a secured message.  The text is encrypted with StringEncDec, the
    /// recipient's e-mail address (trimmed, lower case) being the pass phrase, and mailed through
    /// the user's SMTP settings.  The mail body carries, between a BEGIN and an END line, the
    /// sender's address in clear ("From: ...") and the base64 cipher text wrapped at 76 characters;
    /// DecryptMsg reads that block back from a pasted body.
    /// Send answers DialogResult.OK once the mail is sent, DialogResult.Retry when the recipient or
    /// the text is missing (the caller shows the form again); Cancel answers DialogResult.Cancel.
    /// UserInput is the recipient's address, "" before one is given.
    /// </summary>
    public class SendMsg : Form
    {
        /// <summary>
        /// DecryptMsg parses and decrypts with these same values. Changing any of them leaves
        /// messages already sent unreadable.
        /// </summary>
        internal const string BeginMarker = "-----BEGIN IXVETRA SECURE MESSAGE-----";
        internal const string EndMarker = "-----END IXVETRA SECURE MESSAGE-----";
        internal const string FromPrefix = "From:";
        internal const string TextMarker = "IXVETRA-MSG:";
        internal const string SaltValue = "JalveVo";
        internal const string HashAlgorithm = "SHA1";
        internal const int PasswordIterations = 2;
        internal const string InitVector = "fafafafafafafafa";
        internal const int KeySize = 256;
        /// <summary>
        /// The cipher text is cut into lines of at most 76 characters.
        /// </summary>
        private const int LineWidth = 76;

        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;
        private bool traces;
        private bool debugflag;

        private string email;
        private string emailPwd;
        private string deviceID;
        private string smtpServer;
        private string smtpPort;
        private bool ssl;
        /// <summary>
        /// The field starts as "", so UserInput never returns null.
        /// </summary>
        private string recipient = "";

        private Label toLabel;
        private TextBox toTextBox;
        private Button contactsButton;
        private Label subjectLabel;
        private TextBox subjectTextBox;
        private Label messageLabel;
        private TextBox messageTextBox;
        private Button sendButton;
        private Button cancelButton;

        public SendMsg(string email, string emailPwd, string deviceID, string smtpServer, string smtpPort, bool ssl,
                       bool traces, bool debugflag)
        {
            this.email = email;
            this.emailPwd = emailPwd;
            this.deviceID = deviceID;
            this.smtpServer = smtpServer;
            this.smtpPort = smtpPort;
            this.ssl = ssl;
            this.traces = traces;
            this.debugflag = debugflag;

            if (traces) et.Trace("SendMsg", "module entry, sender " + email);

            this.toLabel = new Label();
            this.toLabel.Name = "toLabel";
            this.toLabel.Text = "To:";
            this.toLabel.Location = new Point(12, 15);
            this.toLabel.Size = new Size(60, 20);

            this.toTextBox = new TextBox();
            this.toTextBox.Name = "toTextBox";
            this.toTextBox.Location = new Point(78, 12);
            this.toTextBox.Size = new Size(340, 20);

            this.contactsButton = new Button();
            this.contactsButton.Name = "contactsButton";
            this.contactsButton.Text = "Contacts...";
            this.contactsButton.Location = new Point(424, 10);
            this.contactsButton.Size = new Size(88, 25);
            this.contactsButton.Click += new EventHandler(this.contactsButton_Click);

            this.subjectLabel = new Label();
            this.subjectLabel.Name = "subjectLabel";
            this.subjectLabel.Text = "Subject:";
            this.subjectLabel.Location = new Point(12, 45);
            this.subjectLabel.Size = new Size(60, 20);

            this.subjectTextBox = new TextBox();
            this.subjectTextBox.Name = "subjectTextBox";
            this.subjectTextBox.Location = new Point(78, 42);
            this.subjectTextBox.Size = new Size(434, 20);

            this.messageLabel = new Label();
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Text = "Message (it will be encrypted for the recipient; the subject is sent in clear):";
            this.messageLabel.Location = new Point(12, 74);
            this.messageLabel.Size = new Size(500, 20);

            this.messageTextBox = new TextBox();
            this.messageTextBox.Name = "messageTextBox";
            this.messageTextBox.Location = new Point(12, 96);
            this.messageTextBox.Size = new Size(500, 220);
            this.messageTextBox.Multiline = true;
            this.messageTextBox.AcceptsReturn = true;
            this.messageTextBox.ScrollBars = ScrollBars.Vertical;
            this.messageTextBox.WordWrap = true;

            this.sendButton = new Button();
            this.sendButton.Name = "sendButton";
            this.sendButton.Text = "Send";
            this.sendButton.Location = new Point(356, 326);
            this.sendButton.Size = new Size(75, 25);
            this.sendButton.Click += new EventHandler(this.sendButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(437, 326);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.toLabel);
            this.Controls.Add(this.toTextBox);
            this.Controls.Add(this.contactsButton);
            this.Controls.Add(this.subjectLabel);
            this.Controls.Add(this.subjectTextBox);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.messageTextBox);
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "Send Secure Message";
            this.ClientSize = new Size(524, 363);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.sendButton;
            this.CancelButton = this.cancelButton;
            this.ActiveControl = this.toTextBox;
        }

        /// <summary>
        /// The recipient's e-mail address; "" before one is given.
        /// </summary>
        public string UserInput
        {
            get { return this.recipient; }
        }

        private void contactsButton_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("SendMsg", "opening KeyRing to choose a recipient");
            KeyRing keyring = new KeyRing();
            keyring.ShowDialog();
            string chosen = keyring.UserInput;
            keyring.Dispose();
            if (string.IsNullOrEmpty(chosen))
            {
                if (traces) et.Trace(indent, "SendMsg", "no contact chosen");
                return;
            }

            string[] contactparts = chosen.Split('|');
            if (contactparts.Length < 3 || contactparts[2].Trim() == "")
            {
                MessageBox.Show("The chosen contact has no e-mail address.", "Contact not usable",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            this.toTextBox.Text = contactparts[2].Trim();
            // recipient is set here, so UserInput shows the choice even if the form is then
            // cancelled.
            this.recipient = this.toTextBox.Text;
            if (traces) et.Trace(indent, "SendMsg, recipient chosen from KeyRing:", this.recipient);
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            string to = this.toTextBox.Text.Trim();
            string text = this.messageTextBox.Text;
            // The address is recorded before the checks, so the caller can fill the form again
            // after Retry.
            if (to != "")
                this.recipient = to;

            if (to == "" || text.Trim() == "")
            {
                string missing;
                if (to == "" && text.Trim() == "")
                    missing = "a recipient (To) and the message text";
                else if (to == "")
                    missing = "a recipient (To)";
                else
                    missing = "the message text";
                if (traces) et.Trace(indent, "SendMsg, field missing:", missing, ExternalTrace.WARNING);
                MessageBox.Show("Please provide " + missing + ".", "Information missing",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Only missing fields answer Retry. Bad settings, a bad address or a failed send
                // return without a DialogResult, so the form stays open.
                this.DialogResult = DialogResult.Retry;
                return;
            }

            if (string.IsNullOrEmpty(this.email) || string.IsNullOrEmpty(this.smtpServer) || string.IsNullOrEmpty(this.smtpPort))
            {
                MessageBox.Show("Email settings appear to be invalid.  Please correct them in Program Settings and retry.",
                                "A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string toAddress;
            try
            {
                toAddress = new MailAddress(to).Address.Trim();
            }
            catch (FormatException)
            {
                MessageBox.Show("\"" + to + "\" is not a valid e-mail address.", "Invalid recipient",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            this.recipient = toAddress;

            string subject = this.subjectTextBox.Text.Trim();
            if (subject == "")
                subject = "Secure message from " + this.email;

            try
            {
                if (traces) et.Trace("SendMsg", "encrypting message for " + toAddress);
                // The pass phrase is the lower-cased address, so the case the address was typed in
                // does not change the key. The TextMarker prefix is encrypted together with the
                // text.
                string cipher = StringEncDec.Encrypt(TextMarker + text, toAddress.ToLowerInvariant(), SaltValue,
                                                     HashAlgorithm, PasswordIterations, InitVector, KeySize);
                string body = BuildBody(this.email, cipher);

                if (traces) et.Trace(indent, "SendMsg, mailing secure message through", this.smtpServer + ":" + this.smtpPort);
                // No cc and no attachment are sent.
                Mail(this.email, this.emailPwd, this.smtpServer, this.smtpPort, this.ssl, toAddress, null, subject, body, null);
                if (traces) et.Trace(indent, "SendMsg, secure message sent to", toAddress);
            }
            catch (Exception x)
            {
                if (traces) et.Trace(indent, "SendMsg, " + x.GetType().Name + " sending the message", x.Message, ExternalTrace.ERROR);
                MessageBox.Show(MailErrorText(x), "The message could not be sent",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The mail body: short instructions, then the block DecryptMsg reads back.
        /// </summary>
        private static string BuildBody(string sender, string cipher)
        {
            StringBuilder body = new StringBuilder();
            body.Append("This is a secure message sent with IXVETRA by " + sender + ".\r\n");
            body.Append("To read it, copy this whole message and paste it into IXVETRA's Decode Secured Message window.\r\n");
            body.Append("\r\n");
            body.Append(BeginMarker + "\r\n");
            body.Append(FromPrefix + " " + sender + "\r\n");
            // A 200-character cipher gives lines of 76, 76 and 48 characters.
            for (int i = 0; i < cipher.Length; i += LineWidth)
                body.Append(cipher.Substring(i, Math.Min(LineWidth, cipher.Length - i)) + "\r\n");
            body.Append(EndMarker + "\r\n");
            return body.ToString();
        }

        /// <summary>
        /// Sends one mail synchronously through the given SMTP server, authenticated with the
        /// sender's address and e-mail password.  cc and attachmentPath may be null or empty.
        /// Throws (SmtpException, FormatException, IOException ...) when the mail cannot be sent.
        /// </summary>
        internal static void Mail(string from, string password, string server, string port, bool ssl, string to,
                                  string cc, string subject, string body, string attachmentPath)
        {
            // A non-numeric port throws FormatException here, and MailErrorText reports that as a
            // settings problem.
            int portNumber = Convert.ToInt32(port.Trim());
            // Disposing the message also disposes its attachments, which releases the attachment
            // file.
            using (MailMessage message = new MailMessage())
            {
                message.From = new MailAddress(from.Trim());
                message.To.Add(to.Trim());
                // IsNullOrEmpty runs first so that Trim is never called on null. A cc of only
                // spaces is skipped.
                if (!string.IsNullOrEmpty(cc) && cc.Trim() != "")
                    message.CC.Add(cc.Trim());
                message.Subject = subject;
                // A pure ASCII subject is sent as ASCII, and any other subject as UTF-8.
                message.SubjectEncoding = IsAscii(subject) ? Encoding.ASCII : Encoding.UTF8;
                message.Body = body;
                // plain ASCII travels as readable 7-bit text, so even a raw copy of the mail can be pasted
                message.BodyEncoding = IsAscii(body) ? Encoding.ASCII : Encoding.UTF8;
                if (!string.IsNullOrEmpty(attachmentPath))
                    message.Attachments.Add(new Attachment(attachmentPath));

                using (SmtpClient smtp = new SmtpClient(server.Trim(), portNumber))
                {
                    smtp.EnableSsl = ssl;
                    smtp.UseDefaultCredentials = false;
                    // A null password is sent as an empty one.
                    smtp.Credentials = new NetworkCredential(from.Trim(), password ?? "");
                    smtp.Send(message);
                }
            }
        }

        private static bool IsAscii(string text)
        {
            foreach (char ch in text)
            {
                // Any character above 127 makes the text non-ASCII. An empty string counts as
                // ASCII.
                if (ch > 127)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The text shown to the user for an exception raised while mailing.
        /// </summary>
        internal static string MailErrorText(Exception x)
        {
            string text = x.Message;
            // Each inner exception adds its message on a new line. An SmtpException wrapping an
            // IOException gives two lines.
            if (x is FormatException)
                text = "An e-mail address or the SMTP port in the settings is not valid: " + x.Message;
            Exception inner = x.InnerException;
            while (inner != null)
            {
                text += "\n" + inner.Message;
                inner = inner.InnerException;
            }
            return text;
        }
    }
}
