/*
 * Modal dialog that turns a user's description of a problem into a mail message. The constructor
 * only stores the mail settings and builds the controls. All the work happens in sendButton_Click,
 * which checks the description and the settings, assembles a plain-text body and hands it to
 * SendMsg.Mail. Only a successful send sets DialogResult.OK and closes the form; every refusal or
 * failure returns with the form still open.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Problem report: the user describes the problem; Send mails the topic, the description, the
    /// product name, version and key to the maker's support address, copied to the user, through the
    /// user's SMTP settings, and answers DialogResult.OK.  An empty description, missing e-mail
    /// settings or a mail error are reported and the dialog stays open.  Cancel answers
    /// DialogResult.Cancel.
    /// </summary>
    public class BugReport : Form
    {
        /// <summary>
        /// Recipient of every report; the user's own address is the copy recipient.
        /// </summary>
        private const string SupportAddress = "support@jalvatrollc.example";

        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;
        /// <summary>
        /// traces and debugflag are kept from the constructor; only traces is read here, to guard
        /// every trace call.
        /// </summary>
        private bool traces;
        private bool debugflag;

        /// <summary>
        /// Mail settings as passed in; the password and product key are used only when the report
        /// is sent.
        /// </summary>
        private string email;
        private string emailPwd;
        private string productkey;
        private string smtpServer;
        private string smtpPort;
        private bool ssl;
        private string topic;

        private Label topicLabel;
        private Label descriptionLabel;
        private TextBox descriptionTextBox;
        private Button sendButton;
        private Button cancelButton;

        public BugReport(string email, string emailPwd, string productkey, string smtpServer, string smtpPort, bool ssl,
                         string topic, bool traces, bool debugflag)
        {
            this.email = email;
            this.emailPwd = emailPwd;
            this.productkey = productkey;
            this.smtpServer = smtpServer;
            this.smtpPort = smtpPort;
            this.ssl = ssl;
            this.topic = topic ?? "";
            this.traces = traces;
            this.debugflag = debugflag;

            if (traces) et.Trace("BugReport", "module entry, topic: " + this.topic);

            this.topicLabel = new Label();
            this.topicLabel.Name = "topicLabel";
            this.topicLabel.Text = "Topic: " + this.topic;
            this.topicLabel.Location = new Point(12, 12);
            this.topicLabel.Size = new Size(440, 20);

            this.descriptionLabel = new Label();
            this.descriptionLabel.Name = "descriptionLabel";
            this.descriptionLabel.Text = "Please describe the problem (what you did, what happened, what you expected):";
            this.descriptionLabel.Location = new Point(12, 36);
            this.descriptionLabel.Size = new Size(440, 30);

            this.descriptionTextBox = new TextBox();
            this.descriptionTextBox.Name = "descriptionTextBox";
            this.descriptionTextBox.Location = new Point(12, 68);
            this.descriptionTextBox.Size = new Size(440, 170);
            this.descriptionTextBox.Multiline = true;
            this.descriptionTextBox.AcceptsReturn = true;
            this.descriptionTextBox.ScrollBars = ScrollBars.Vertical;

            this.sendButton = new Button();
            this.sendButton.Name = "sendButton";
            this.sendButton.Text = "Send";
            this.sendButton.Location = new Point(296, 248);
            this.sendButton.Size = new Size(75, 25);
            this.sendButton.Click += new EventHandler(this.sendButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(377, 248);
            this.cancelButton.Size = new Size(75, 25);
            // Cancel needs no handler: its DialogResult closes the modal form directly, and
            // CancelButton maps Esc to it.
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.topicLabel);
            this.Controls.Add(this.descriptionLabel);
            this.Controls.Add(this.descriptionTextBox);
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "Report a Problem";
            this.ClientSize = new Size(464, 285);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Enter triggers Send only when focus is outside the description box, because
            // AcceptsReturn lets that multiline box keep Enter for new lines.
            this.AcceptButton = this.sendButton;
            this.CancelButton = this.cancelButton;
            // Typing starts in the description box.
            this.ActiveControl = this.descriptionTextBox;
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            string description = this.descriptionTextBox.Text;
            // Whitespace alone counts as empty; the text itself is sent untrimmed.
            if (description.Trim() == "")
            {
                MessageBox.Show("Please describe the problem before sending the report.", "Description missing",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Address, server and port are required; the mail password is not checked here, so an
            // empty one goes through to SendMsg.Mail.
            if (string.IsNullOrEmpty(this.email) || string.IsNullOrEmpty(this.smtpServer) || string.IsNullOrEmpty(this.smtpPort))
            {
                if (traces) et.Trace(indent, "BugReport", "e-mail settings missing", ExternalTrace.WARNING);
                MessageBox.Show("Your e-mail settings (address, SMTP server and port) are needed to send a report.  Please complete them in Program Settings and retry.",
                                "A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every line of the body ends in CRLF, the line ending of mail text.
            StringBuilder body = new StringBuilder();
            body.Append("Problem report\r\n");
            body.Append("Topic: " + this.topic + "\r\n");
            body.Append("Product: " + Application.ProductName + " " + Application.ProductVersion + "\r\n");
            body.Append("Product key: " + (this.productkey ?? "") + "\r\n");
            body.Append("Reported by: " + this.email + "\r\n");
            // Stamped in UTC, so the report time does not depend on the user's time zone.
            body.Append("Date (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n");
            body.Append("Operating system: " + Environment.OSVersion.ToString() + "\r\n");
            body.Append("\r\nDescription:\r\n");
            // Normalises every line ending in the description to CRLF. CRLF first becomes LF so it
            // is not doubled, then a lone CR becomes LF, then each LF becomes CRLF. For example,
            // "a\rb\nc\r\nd" ends as a, b, c and d on four CRLF lines.
            body.Append(description.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"));
            body.Append("\r\n");

            try
            {
                if (traces) et.Trace("BugReport", "mailing report to " + SupportAddress);
                // Sent from the user's account to the support address, with the user as copy
                // recipient and no attachment (null).
                SendMsg.Mail(this.email, this.emailPwd, this.smtpServer, this.smtpPort, this.ssl, SupportAddress,
                             this.email, "IXVETRA problem report: " + this.topic, body.ToString(), null);
                if (traces) et.Trace(indent, "BugReport", "report sent");
            }
            catch (Exception x)
            {
                if (traces) et.Trace(indent, "BugReport, " + x.GetType().Name + " sending the report", x.Message, ExternalTrace.ERROR);
                MessageBox.Show(SendMsg.MailErrorText(x), "The report could not be sent",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The form stays open, so the user can fix the settings or retry without retyping
                // the description.
                return;
            }

            // Setting DialogResult on the modal form closes it with OK.
            this.DialogResult = DialogResult.OK;
        }
    }
}
