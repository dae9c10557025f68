/*
 * Shows a dialog where the user pastes a received mail and clicks Decrypt to read it. The click
 * handler first clears any earlier result with ShowNothing and checks that the user's address is
 * set. ParseBlock then pulls the sender and a cleaned, padded base64 string from between SendMsg's
 * markers. StringEncDec.Decrypt uses the trimmed, lower-cased address as the password with
 * SendMsg's key parameters, and the result is shown only if it begins with SendMsg.TextMarker. The
 * sender field is shared by the handler, ShowNothing and UserInput, and Reply and OK are enabled
 * only after a successful decryption.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// Decodes a secured message made by SendMsg.  The user pastes the received mail (surrounding
    /// text, quoting, blank lines, CRLF or LF, and quoted-printable "=3D" or soft line breaks are
    /// tolerated); the block between the BEGIN and END lines gives the sender's address and the
    /// base64 cipher text, which is decrypted with the user's own e-mail address.  A message that
    /// does not decrypt, or is not a secured message, is reported and nothing is shown.
    /// OK answers DialogResult.OK, Reply answers DialogResult.Yes (both once a message was decrypted),
    /// Cancel answers DialogResult.Cancel.  UserInput is the sender's address, "" until known.
    /// </summary>
    public class DecryptMsg : Form
    {
        /// <summary>
        /// Standard base64 characters; ParseBlock rejects any other character, after whitespace and
        /// every '=' have been removed.
        /// </summary>
        private const string Base64Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;
        private bool traces;
        private bool debugflag;

        /// <summary>
        /// The user's own address; it is trimmed and lower-cased only when used as the decryption
        /// password, and a null or blank value stops decryption with a warning.
        /// </summary>
        private string email;
        /// <summary>
        /// Stays "" until a message decrypts, is reset at every Decrypt click, and is what
        /// UserInput returns.
        /// </summary>
        private string sender = "";

        private Label inputLabel;
        private TextBox inputTextBox;
        private Button decryptButton;
        private Label senderLabel;
        private TextBox outputTextBox;
        private Button replyButton;
        private Button okButton;
        private Button cancelButton;

        public DecryptMsg(string email, bool traces, bool debugflag)
        {
            this.email = email;
            this.traces = traces;
            this.debugflag = debugflag;

            if (traces) et.Trace("DecryptMsg", "module entry");

            this.inputLabel = new Label();
            this.inputLabel.Name = "inputLabel";
            this.inputLabel.Text = "Paste the whole secured message you received here, then click Decrypt:";
            this.inputLabel.Location = new Point(12, 12);
            this.inputLabel.Size = new Size(500, 20);

            this.inputTextBox = new TextBox();
            this.inputTextBox.Name = "inputTextBox";
            this.inputTextBox.Location = new Point(12, 34);
            this.inputTextBox.Size = new Size(500, 150);
            this.inputTextBox.Multiline = true;
            this.inputTextBox.AcceptsReturn = true;
            this.inputTextBox.ScrollBars = ScrollBars.Vertical;
            // A pasted mail can be far longer than the TextBox default limit of 32767 characters,
            // so the limit is raised here.
            this.inputTextBox.MaxLength = 1000000;

            this.decryptButton = new Button();
            this.decryptButton.Name = "decryptButton";
            this.decryptButton.Text = "Decrypt";
            this.decryptButton.Location = new Point(437, 190);
            this.decryptButton.Size = new Size(75, 25);
            this.decryptButton.Click += new EventHandler(this.decryptButton_Click);

            this.senderLabel = new Label();
            this.senderLabel.Name = "senderLabel";
            this.senderLabel.Text = "From:";
            this.senderLabel.Location = new Point(12, 222);
            this.senderLabel.Size = new Size(500, 20);

            this.outputTextBox = new TextBox();
            this.outputTextBox.Name = "outputTextBox";
            this.outputTextBox.Location = new Point(12, 244);
            this.outputTextBox.Size = new Size(500, 150);
            this.outputTextBox.Multiline = true;
            this.outputTextBox.ReadOnly = true;
            this.outputTextBox.ScrollBars = ScrollBars.Vertical;
            this.outputTextBox.MaxLength = 1000000;

            this.replyButton = new Button();
            this.replyButton.Name = "replyButton";
            this.replyButton.Text = "Reply";
            this.replyButton.Location = new Point(275, 404);
            this.replyButton.Size = new Size(75, 25);
            // Clicking a button with a DialogResult closes the modal dialog with that result;
            // Reply starts disabled so it cannot answer Yes before a message is decrypted.
            this.replyButton.DialogResult = DialogResult.Yes;
            this.replyButton.Enabled = false;

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(356, 404);
            this.okButton.Size = new Size(75, 25);
            this.okButton.DialogResult = DialogResult.OK;
            // OK is disabled for the same reason; ShowNothing disables both buttons again before
            // each new attempt.
            this.okButton.Enabled = false;

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(437, 404);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.inputLabel);
            this.Controls.Add(this.inputTextBox);
            this.Controls.Add(this.decryptButton);
            this.Controls.Add(this.senderLabel);
            this.Controls.Add(this.outputTextBox);
            this.Controls.Add(this.replyButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "Decode Secured Message";
            this.ClientSize = new Size(524, 441);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Because AcceptsReturn is true on the input box, Enter there adds a line break
            // instead of pressing OK.
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ActiveControl = this.inputTextBox;
        }

        /// <summary>
        /// The sender's e-mail address of the decrypted message; "" until known.
        /// </summary>
        public string UserInput
        {
            get { return this.sender; }
        }

        private void decryptButton_Click(object sender, EventArgs e)
        {
            // Clearing comes first so that a failed attempt leaves no earlier message, sender or
            // enabled Reply/OK from a previous success.
            ShowNothing();

            // IsNullOrEmpty is tested first so that Trim is never called on null; the Trim test
            // catches an address made only of spaces.
            if (string.IsNullOrEmpty(this.email) || this.email.Trim() == "")
            {
                MessageBox.Show("Your e-mail address is not set.  Please enter it in Program Settings: messages sent to you are decrypted with it.",
                                "A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string from;
            string cipher;
            if (!ParseBlock(this.inputTextBox.Text, out from, out cipher))
            {
                if (traces) et.Trace(indent, "DecryptMsg", "pasted text holds no secured message", ExternalTrace.WARNING);
                MessageBox.Show("The pasted text is not a secured IXVETRA message.  Please paste the whole message, including the lines\n"
                                + SendMsg.BeginMarker + "\nand\n" + SendMsg.EndMarker,
                                "Not a secured message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (traces) et.Trace(indent, "DecryptMsg, secured message found, sent by", from);

            string plain = null;
            try
            {
                plain = StringEncDec.Decrypt(cipher, this.email.Trim().ToLowerInvariant(), SendMsg.SaltValue,
                                             SendMsg.HashAlgorithm, SendMsg.PasswordIterations, SendMsg.InitVector,
                                             SendMsg.KeySize);
            }
            catch (CryptographicException x)
            {
                if (traces) et.Trace(indent, "DecryptMsg, CryptographicException", x.Message, ExternalTrace.WARNING);
                plain = null;
            }
            catch (FormatException x)
            {
                if (traces) et.Trace(indent, "DecryptMsg, FormatException", x.Message, ExternalTrace.WARNING);
                plain = null;
            }

            // A decryption that returns text not starting with TextMarker is treated as failed
            // too, so only text carrying the marker is ever shown.
            if (plain == null || !plain.StartsWith(SendMsg.TextMarker, StringComparison.Ordinal))
            {
                if (traces) et.Trace(indent, "DecryptMsg", "message does not decrypt with the user's address", ExternalTrace.WARNING);
                MessageBox.Show("This message could not be decrypted with your e-mail address (" + this.email.Trim()
                                + ").\nIt was not sent to you, or it was damaged on the way.",
                                "Message not decrypted", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string text = plain.Substring(SendMsg.TextMarker.Length);
            // The sender is stored only here, after success, so UserInput never returns the
            // address from a message that failed.
            this.sender = from;
            this.senderLabel.Text = "From: " + (from == "" ? "(sender not given)" : from);
            // Line endings are made uniform before display: CRLF and lone CR first become LF, then
            // every LF becomes CRLF, which a multiline TextBox needs to break lines. For example,
            // "a\nb\r\nc" becomes "a\r\nb\r\nc". Converting LF straight to CRLF would turn an
            // existing CRLF into CR CR LF.
            this.outputTextBox.Text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
            this.replyButton.Enabled = true;
            this.okButton.Enabled = true;
            if (traces) et.Trace(indent, "DecryptMsg, message decrypted, sent by", from);
        }

        /// <summary>
        /// Clears what a previous decryption showed.
        /// </summary>
        private void ShowNothing()
        {
            this.sender = "";
            this.senderLabel.Text = "From:";
            this.outputTextBox.Text = "";
            this.replyButton.Enabled = false;
            this.okButton.Enabled = false;
        }

        /// <summary>
        /// Finds the secured message block in pasted text: the sender from its "From:" line ("" when
        /// absent) and the base64 cipher text from the other lines.  False when there is no block or
        /// its content is not base64.
        /// </summary>
        private static bool ParseBlock(string pasted, out string from, out string cipher)
        {
            // Both out values are set before any return, as C# requires; a failure therefore
            // returns from as "" and cipher as null.
            from = "";
            cipher = null;
            if (string.IsNullOrEmpty(pasted))
                return false;

            // Everything is folded to LF first, so the split below works for CRLF, LF and lone CR
            // mail alike.
            string text = pasted.Replace("\r\n", "\n").Replace('\r', '\n');
            int begin = text.IndexOf(SendMsg.BeginMarker, StringComparison.Ordinal);
            if (begin < 0)
                return false;
            // Moving past the Begin marker makes the End search start inside the block, so the
            // first End after that Begin closes it.
            begin += SendMsg.BeginMarker.Length;
            int end = text.IndexOf(SendMsg.EndMarker, begin, StringComparison.Ordinal);
            if (end < 0)
                return false;

            bool fromFound = false;
            StringBuilder body = new StringBuilder();
            foreach (string rawLine in text.Substring(begin, end - begin).Split('\n'))
            {
                // drop reply quoting ("> ") and surrounding blanks
                string line = rawLine.Trim();
                // Quoting is removed repeatedly, so "> > QUJD" becomes "QUJD".
                while (line.StartsWith(">", StringComparison.Ordinal))
                    line = line.Substring(1).TrimStart();
                if (line == "")
                    continue;
                // Only the first From line is taken, matched without regard to case; any later
                // line starting with the prefix is added to the body like other lines.
                if (!fromFound && line.StartsWith(SendMsg.FromPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    from = line.Substring(SendMsg.FromPrefix.Length).Trim();
                    fromFound = true;
                    continue;
                }
                // Trailing '=' is cut from each line, removing quoted-printable soft breaks and
                // base64 padding alike; the padding is rebuilt below from the length.
                body.Append(line.TrimEnd('='));
            }

            // quoted-printable leftovers: '=' soft line breaks (dropped above, line by line), "=3D" for '='.
            // Base64 holds '=' only as trailing padding, so every '=' is dropped and the padding is restored.
            string b64 = body.ToString().Replace("=3D", "").Replace("=3d", "").Replace("=", "");
            StringBuilder clean = new StringBuilder(b64.Length + 3);
            foreach (char ch in b64)
            {
                if (char.IsWhiteSpace(ch))
                    continue;
                // One character outside the alphabet makes the whole block count as not a secured
                // message.
                if (Base64Alphabet.IndexOf(ch) < 0)
                    return false;
                clean.Append(ch);
            }
            // A base64 length that leaves remainder 1 when divided by 4 cannot occur, because one
            // leftover character holds fewer than 8 bits; such a block is rejected, as is an empty
            // one. Otherwise '=' is appended up to a multiple of 4, so 6 characters become 8 with
            // "==".
            if (clean.Length == 0 || clean.Length % 4 == 1)
                return false;
            while (clean.Length % 4 != 0)
                clean.Append('=');

            cipher = clean.ToString();
            return true;
        }
    }
}
