/*
 * Shows a dialog that checks the user's answers to up to two hint questions read from the current
 * user's registry. The constructor calls LoadHints before building the controls, because
 * ShowQuestion and the no-hints text depend on the questions, answerHashes and storedHints it
 * fills. If nothing was stored, the Shown handler (or an OK click) reports this and closes with
 * Cancel. Otherwise okButton_Click hashes each answer with HashAnswer and compares it, ignoring
 * case, with the stored hex; it closes with OK only if every filled slot matches, and with Cancel
 * otherwise.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IXVETRA
{
    /// <summary>
    /// Asks the hint questions that Configuration stored under HKCU\Software\IXVETRA3.0 (Hint1/Hint1Answer,
    /// Hint2/Hint2Answer).  OK answers DialogResult.OK only when every stored answer matches (the SHA-256 hex of
    /// the trimmed, lower-cased answer is compared with the stored hash); otherwise it says so and answers
    /// DialogResult.Cancel.  When no hints were stored it says so and answers DialogResult.Cancel.
    /// </summary>
    public class HintRecovery : Form
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; LoadHints opens it read-only.
        /// </summary>
        private const string RegistryPath = @"Software\IXVETRA3.0";

        private ExternalTrace et = new ExternalTrace();
        private bool traces;
        private bool debugflag;
        private bool indent = true;
        /// <summary>
        /// Index 0 holds Hint1 and index 1 holds Hint2; a slot in either array stays null unless
        /// both its question and its answer hash were non-empty.
        /// </summary>
        private string[] questions = new string[2];
        private string[] answerHashes = new string[2];
        /// <summary>
        /// The number of filled slots, from 0 to 2; zero means there is nothing to ask.
        /// </summary>
        private int storedHints = 0;

        private Label promptLabel;
        private Label question1Label;
        private Label question2Label;
        private TextBox answer1TextBox;
        private TextBox answer2TextBox;
        private Button okButton;
        private Button cancelButton;

        public HintRecovery(string prompt, bool traces, bool debugflag)
        {
            this.traces = traces;
            this.debugflag = debugflag;
            if (traces) et.Trace("HintRecovery", "module entry");

            // Must run before ShowQuestion and the storedHints test below, which read what it
            // loads.
            LoadHints();

            this.promptLabel = new Label();
            this.promptLabel.Name = "promptLabel";
            this.promptLabel.Location = new Point(12, 12);
            this.promptLabel.Size = new Size(380, 36);
            this.promptLabel.Text = prompt;

            this.question1Label = new Label();
            this.question1Label.Name = "question1Label";
            this.question1Label.Location = new Point(12, 56);
            this.question1Label.Size = new Size(380, 20);

            this.answer1TextBox = new TextBox();
            this.answer1TextBox.Name = "answer1TextBox";
            this.answer1TextBox.Location = new Point(12, 78);
            this.answer1TextBox.Size = new Size(380, 20);
            this.answer1TextBox.PasswordChar = '*';

            this.question2Label = new Label();
            this.question2Label.Name = "question2Label";
            this.question2Label.Location = new Point(12, 110);
            this.question2Label.Size = new Size(380, 20);

            this.answer2TextBox = new TextBox();
            this.answer2TextBox.Name = "answer2TextBox";
            this.answer2TextBox.Location = new Point(12, 132);
            this.answer2TextBox.Size = new Size(380, 20);
            this.answer2TextBox.PasswordChar = '*';

            ShowQuestion(0, this.question1Label, this.answer1TextBox);
            ShowQuestion(1, this.question2Label, this.answer2TextBox);
            // With no hints, both answer boxes were already disabled by ShowQuestion, and the
            // first label carries the explanation.
            if (this.storedHints == 0)
                this.question1Label.Text = "No hint questions were stored in the settings.";

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(236, 166);
            this.okButton.Size = new Size(75, 25);
            // OK has no DialogResult of its own: the handler sets one after checking, and that
            // closes the modal dialog. A mismatch therefore closes it with Cancel, so there is no
            // retry inside the same dialog.
            this.okButton.Click += new EventHandler(okButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(317, 166);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.promptLabel);
            this.Controls.Add(this.question1Label);
            this.Controls.Add(this.answer1TextBox);
            this.Controls.Add(this.question2Label);
            this.Controls.Add(this.answer2TextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "Hint Recovery";
            this.ClientSize = new Size(404, 203);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.Shown += new EventHandler(HintRecovery_Shown);
        }

        private void LoadHints()
        {
            // OpenSubKey returns null when the key does not exist, which leaves storedHints at 0.
            RegistryKey subkey = Registry.CurrentUser.OpenSubKey(RegistryPath, false);
            if (subkey == null)
            {
                if (traces) et.Trace(indent, "HintRecovery", "no settings stored");
                return;
            }
            for (int i = 0; i < 2; i++)
            {
                // The "as string" cast gives null for a missing or non-string value. For example,
                // Hint1 without Hint1Answer leaves slot 0 empty, and only Hint2 is counted.
                string question = subkey.GetValue("Hint" + (i + 1)) as string;
                string hash = subkey.GetValue("Hint" + (i + 1) + "Answer") as string;
                if (!string.IsNullOrEmpty(question) && !string.IsNullOrEmpty(hash))
                {
                    this.questions[i] = question;
                    this.answerHashes[i] = hash;
                    this.storedHints++;
                }
            }
            // Closes the registry handle once both slots are read.
            subkey.Close();
            if (traces) et.Trace(indent, "HintRecovery: stored hint questions", this.storedHints.ToString());
        }

        private void ShowQuestion(int index, Label label, TextBox answerBox)
        {
            if (this.questions[index] != null)
            {
                label.Text = this.questions[index];
            }
            else
            {
                label.Text = "";
                // An empty slot's box is disabled, and okButton_Click skips slots with a null
                // hash, so that box's text is never checked.
                answerBox.Enabled = false;
            }
        }

        // with nothing to ask, say so and answer Cancel straight away
        private void HintRecovery_Shown(object sender, EventArgs e)
        {
            if (this.storedHints == 0)
                NoHints();
        }

        private void NoHints()
        {
            if (traces) et.Trace(indent, "HintRecovery", "no hints stored: recovery not possible");
            MessageBox.Show("No hint questions were stored in the settings, so hints cannot be used.",
                "Hint Recovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult on the shown modal form closes it with Cancel once the message
            // box is dismissed.
            this.DialogResult = DialogResult.Cancel;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Pressing OK with nothing stored goes the same way as the Shown check.
            if (this.storedHints == 0)
            {
                NoHints();
                return;
            }

            TextBox[] answerBoxes = { this.answer1TextBox, this.answer2TextBox };
            bool allMatch = true;
            for (int i = 0; i < 2; i++)
            {
                // allMatch starts true and empty slots are skipped, so with a single stored hint
                // that answer alone decides the result.
                if (this.answerHashes[i] == null) continue;
                // The comparison ignores case, so a hash stored in upper-case hex still matches
                // the lower-case output of HashAnswer.
                if (!string.Equals(HashAnswer(answerBoxes[i].Text), this.answerHashes[i], StringComparison.OrdinalIgnoreCase))
                    allMatch = false;
            }

            if (allMatch)
            {
                if (traces) et.Trace(indent, "HintRecovery", "all hint answers matched");
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                if (traces) et.Trace(indent, "HintRecovery", "hint answers did not match", ExternalTrace.WARNING);
                MessageBox.Show("The answers do not match the stored hints.", "Hint Recovery",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.Cancel;
            }
        }

        // SHA-256 hex of the trimmed, lower-cased answer (as Configuration stores it)
        private static string HashAnswer(string answer)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Trimming and lower-casing before hashing make " Rex " and "rex" produce the same
                // hash; the text is hashed as UTF-8 bytes.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(answer.Trim().ToLowerInvariant()));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
