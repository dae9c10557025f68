/*
 * Modal dialog that answers a request to accept a secure file. The constructor checks that the
 * request has six fields, describes the request and enables Accept only when it does.
 * acceptButton_Click validates the user's own e-mail settings, the device ID and the time stamp.
 * It then writes one pipe-separated answer line to a clear file in the work folder, encrypts it
 * through ShowVault and mails the encrypted copy to the requester. On every path after the files
 * are written, CleanUp removes both files. The dialog result reports the outcome to the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Answers a request to accept a secure file.  challenge holds the six
    /// fields of the received .cry0 line (name, e-mail, DeviceID, random text, data, stamp); mySettings
    /// holds this user's e-mail settings (address, cc, server, port, password, SSL) followed by the
    /// challenger's stamp.  Accept writes the line "my e-mail|my cc (my e-mail when none)|my DeviceID|
    /// random text|data|my DeviceID + UTC stamp", encrypts it to "&lt;timestamp&gt;.cry2" in the TripleDES
    /// vault's ~work folder with the key ProcessFile's .cry2 branch uses (UnicodeEncoding bytes of
    /// timestamp.Substring(0, 8)), mails it to the challenger, removes both files and answers
    /// DialogResult.OK.  Decline answers DialogResult.Cancel; a file or mail error is reported and
    /// answers DialogResult.Abort.
    /// </summary>
    public class ChallengeResponse : Form
    {
        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;
        private bool traces;
        private bool debugflag;

        private string deviceID;
        /// <summary>
        /// The request fields as received; indices 1, 4 and 5 are read here, index 0 only for
        /// display.
        /// </summary>
        private string[] challenge;
        /// <summary>
        /// Read by index: 0 address, 1 cc, 2 server, 3 port, 4 password, and 6 the requester's
        /// stamp when present.
        /// </summary>
        private string[] mySettings;
        /// <summary>
        /// Names both work files and is passed to EncryptTransferFile with them.
        /// </summary>
        private string timestamp;
        private bool ssl;

        private Label questionLabel;
        private Button acceptButton;
        private Button declineButton;

        public ChallengeResponse(string deviceID, string[] challenge, string[] mySettings, string timestamp, bool ssl,
                                 bool traces, bool debugflag)
        {
            this.deviceID = deviceID;
            this.challenge = challenge;
            this.mySettings = mySettings;
            this.timestamp = timestamp;
            this.ssl = ssl;
            this.traces = traces;
            this.debugflag = debugflag;

            // With fewer than six fields, or none, the request cannot be answered: the label says
            // so and Accept stays disabled, leaving only Decline.
            bool wellFormed = challenge != null && challenge.Length >= 6;
            string who = wellFormed ? challenge[0] + " (" + challenge[1] + ")" : "an unknown sender";
            if (traces) et.Trace("ChallengeResponse", "module entry, request from " + who);

            this.questionLabel = new Label();
            this.questionLabel.Name = "questionLabel";
            this.questionLabel.Location = new Point(12, 12);
            this.questionLabel.Size = new Size(420, 100);
            if (wellFormed)
            {
                // The data field, challenge[4], is shown as a note only when it is not empty.
                this.questionLabel.Text = who + " asks to send you a file securely.\n\n"
                                          + (challenge[4] != "" ? "Note: " + challenge[4] + "\n\n" : "")
                                          + "Accept mails your answer to " + challenge[1]
                                          + "; the secured file will then arrive in your WatchFolder.";
            }
            else
            {
                this.questionLabel.Text = "The request to accept a secure file is damaged and cannot be answered.";
            }

            this.acceptButton = new Button();
            this.acceptButton.Name = "acceptButton";
            this.acceptButton.Text = "Accept";
            this.acceptButton.Location = new Point(276, 120);
            this.acceptButton.Size = new Size(75, 25);
            // A disabled Accept also makes Enter do nothing, since Accept is the AcceptButton.
            this.acceptButton.Enabled = wellFormed;
            this.acceptButton.Click += new EventHandler(this.acceptButton_Click);

            this.declineButton = new Button();
            this.declineButton.Name = "declineButton";
            this.declineButton.Text = "Decline";
            this.declineButton.Location = new Point(357, 120);
            this.declineButton.Size = new Size(75, 25);
            this.declineButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.questionLabel);
            this.Controls.Add(this.acceptButton);
            this.Controls.Add(this.declineButton);

            this.Text = "Request to accept a secure file";
            this.ClientSize = new Size(444, 157);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.acceptButton;
            this.CancelButton = this.declineButton;
        }

        private void acceptButton_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("ChallengeResponse", "request accepted");

            // Address (0), server (2) and port (3) must be non-blank; cc (1) may be blank and the
            // password (4) may be empty. At least five entries are needed so that every index up
            // to 4 exists.
            if (this.mySettings == null || this.mySettings.Length < 5 || this.mySettings[0].Trim() == ""
                || this.mySettings[2].Trim() == "" || this.mySettings[3].Trim() == "")
            {
                if (traces) et.Trace(indent, "ChallengeResponse", "e-mail settings incomplete, no answer sent", ExternalTrace.ERROR);
                MessageBox.Show("Your e-mail settings (address, SMTP server and port) are needed to answer.  Please complete them in Program Settings.",
                                "A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.Abort;
                return;
            }
            // The time stamp needs at least 8 characters because the encryption key is built from
            // its first eight; the device ID fills two fields of the answer.
            if (string.IsNullOrEmpty(this.deviceID) || string.IsNullOrEmpty(this.timestamp) || this.timestamp.Length < 8)
            {
                if (traces) et.Trace(indent, "ChallengeResponse", "device ID or time stamp missing, no answer sent", ExternalTrace.ERROR);
                MessageBox.Show("The device setting or the request's time stamp is missing; the request cannot be answered.",
                                "A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.Abort;
                return;
            }

            string myAddress = this.mySettings[0].Trim();
            string myCc = this.mySettings[1].Trim();
            string server = this.mySettings[2].Trim();
            string port = this.mySettings[3].Trim();
            string emailPwd = this.mySettings[4];
            // With seven or more settings the stamp comes from mySettings[6]; otherwise it comes
            // from the request's own sixth field.
            string challengerStamp = this.mySettings.Length > 6 ? this.mySettings[6].Trim() : this.challenge[5].Trim();
            string challenger = this.challenge[1].Trim();

            string data = "accepted request " + challengerStamp;
            // With no cc, the own address fills the second field, so that field is never empty.
            // Every field except the random text goes through CleanField before the fields are
            // joined with "|".
            string line = ShowVault.CleanField(myAddress) + "|" + ShowVault.CleanField(myCc == "" ? myAddress : myCc)
                          + "|" + ShowVault.CleanField(this.deviceID) + "|" + ShowVault.RandomText() + "|"
                          + ShowVault.CleanField(data) + "|" + ShowVault.CleanField(this.deviceID) + ShowVault.NewStamp();

            string workdir = ShowVault.WorkFolder();
            // The clear file takes the bare timestamp as its name and the encrypted one adds
            // .cry2; both live in the work folder, where CleanUp later finds them.
            string clearPath = Path.Combine(workdir, this.timestamp);
            string cryPath = Path.Combine(workdir, this.timestamp + ".cry2");
            if (traces) et.Trace(indent, "ChallengeResponse, answering with", cryPath);

            try
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(workdir);
                // Written without a byte order mark, so the file starts with the address itself,
                // and ended with a newline.
                File.WriteAllText(clearPath, line + Environment.NewLine, new UTF8Encoding(false));
                ShowVault.EncryptTransferFile(clearPath, cryPath, this.timestamp);
                if (traces) et.Trace(indent, "ChallengeResponse, answer encrypted to", cryPath);
            }
            catch (Exception x)
            {
                if (traces) et.Trace(indent, "ChallengeResponse, " + x.GetType().Name + " writing the answer", x.Message, ExternalTrace.ERROR);
                MessageBox.Show(x.Message, "The answer could not be prepared", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Either file may already exist when this fails; CleanUp removes whatever was
                // written.
                CleanUp(clearPath, cryPath);
                this.DialogResult = DialogResult.Abort;
                return;
            }

            // The file name given to the recipient here matches the .cry2 name built above, which
            // is the attachment's name.
            string body = "IXVETRA secure file transfer answer\r\n\r\n"
                          + myAddress + " accepts your request to send a file securely.\r\n\r\n"
                          + "Save the attached file " + this.timestamp + ".cry2 into your IXVETRA WatchFolder, "
                          + "or drop it on the IXVETRA icon; IXVETRA will then let you choose the file to send.\r\n";
            try
            {
                // The requester receives the encrypted file as an attachment; the copy goes to
                // myCc, which may be empty.
                SendMsg.Mail(myAddress, emailPwd, server, port, this.ssl, challenger, myCc,
                             "IXVETRA secure file transfer answer from " + myAddress, body, cryPath);
                if (traces) et.Trace(indent, "ChallengeResponse, answer mailed to", challenger);
            }
            catch (Exception x)
            {
                if (traces) et.Trace(indent, "ChallengeResponse, " + x.GetType().Name + " mailing the answer", x.Message, ExternalTrace.ERROR);
                MessageBox.Show(SendMsg.MailErrorText(x), "The answer could not be sent",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                CleanUp(clearPath, cryPath);
                this.DialogResult = DialogResult.Abort;
                return;
            }

            // Both files are removed only after the mail call has returned.
            CleanUp(clearPath, cryPath);
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shreds the clear answer and deletes the encrypted one (it must not stay in ~work, where it
        /// would pass for an exchange file issued from this device).
        /// </summary>
        private void CleanUp(string clearPath, string cryPath)
        {
            // The clear file holds the answer in plain text, so it is shredded rather than just
            // deleted; the shredder's result is only traced.
            if (File.Exists(clearPath))
            {
                bool gone = new Shredder().ShredFile(clearPath, traces);
                if (traces) et.Trace(indent, "ChallengeResponse, clear answer shredded:", gone.ToString());
            }
            // A delete failure is traced and otherwise ignored, so CleanUp never throws here and
            // the caller's dialog result still stands.
            try
            {
                if (File.Exists(cryPath))
                    File.Delete(cryPath);
            }
            catch (Exception x)
            {
                if (traces) et.Trace(indent, "ChallengeResponse, could not delete " + cryPath, x.Message, ExternalTrace.WARNING);
            }
        }
    }
}
