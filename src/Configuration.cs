/*
 * Edits the program settings in a five-tab modal dialog and stores them in the current user's
 * registry key. The constructor finds the device ID first, because Encode and Decode need it. It
 * then builds the controls and fills them from the registry, using defaults for anything absent or
 * undecodable. okButton_Click checks the entries tab by tab, stopping through Refuse at the first
 * problem. It then creates the watch folder and writes every value in one pass. A password typed
 * on a later run is not written but exposed afterwards through the two properties. The Finalize
 * tab shows licence details read through ProductType.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IXVETRA
{
    /// <summary>
    /// The tabbed program settings (General, Policy, E-mail, Hints, Finalize).  OK checks the
    /// entries and writes every value that Form1.LoadRegSettings reads under
    /// HKCU\Software\IXVETRA3.0, encoded like Form1.Encode (device ID as pass phrase) where
    /// LoadRegSettings decodes, plus the hint questions (plain) and the hint answers (SHA-256 hex
    /// of the trimmed, lower-cased answer).  On first setup the password and the unregistered trial
    /// key are stored; later a new password is handed back through PasswordChanged and
    /// ChangedPassword.  OK answers DialogResult.OK once saved, Cancel answers DialogResult.Cancel.
    /// </summary>
    public class Configuration : Form
    {
        /// <summary>
        /// LoadSettings and okButton_Click both use this path under HKEY_CURRENT_USER.
        /// </summary>
        private const string RegistryPath = @"Software\IXVETRA3.0";
        private const string TrialProductKey = "IXV30-TRIAL-00000-07";   // edition digits "07" at characters 18-19
        /// <summary>
        /// Used when no processor ID can be read, so Encode and Decode always have a pass phrase.
        /// </summary>
        private const string FallbackDeviceID = "F0F1F2F3F4F5F6F7";
        /// <summary>
        /// One character per policy check box, in policyNames order; '1' means checked.
        /// </summary>
        private const string DefaultPolicy = "11110000000";
        /// <summary>
        /// Shown when no port is stored yet.
        /// </summary>
        private const string DefaultSmtpPort = "25";
        /// <summary>
        /// Stored for ccTo when the cc box is empty and turned back into an empty box on loading,
        /// so an empty cc is never stored as such.
        /// </summary>
        private const string NoCcValue = "none provided";

        // policy bits in the order IsWatched reads them
        private static readonly string[] policyNames = { "wordDocsCheckBox", "spreadsheetsCheckBox",
            "presentationsCheckBox", "textFilesCheckBox", "mediaCheckBox", "databasesCheckBox", "webPagesCheckBox",
            "cadCheckBox", "archivesCheckBox", "sourceScriptsCheckBox", "commonFilesCheckBox" };
        private static readonly string[] policyTexts = { "Word processing documents", "Spreadsheets",
            "Presentations and PDF files", "Text files", "Images, sound and video (media)", "Databases",
            "Web pages", "CAD drawings", "Archives", "Source code and scripts", "Common office files" };
        /// <summary>
        /// Parallel pairs: the combo boxes list the texts and the registry holds the word at the
        /// same index, so the two arrays of each pair must keep the same order and length.
        /// </summary>
        private static readonly string[] timeoutValues = { "five", "ten", "fifteen" };
        private static readonly string[] timeoutTexts = { "5 minutes", "10 minutes", "15 minutes" };
        private static readonly string[] retentionValues = { "three", "ten", "thirty" };
        private static readonly string[] retentionTexts = { "3 days", "10 days", "30 days" };

        private ExternalTrace et = new ExternalTrace();
        private bool traces;
        private bool debugflag;
        private bool indent = true;
        private string deviceID;
        /// <summary>
        /// True when no Password value exists yet; a password is then required, and OK writes it.
        /// </summary>
        private bool firstSetup;
        /// <summary>
        /// The decoded stored password, used only to tell whether a password typed later is new.
        /// </summary>
        private string storedPassword;
        /// <summary>
        /// Hashes read from Hint1Answer and Hint2Answer, reused when a question is kept but its
        /// answer box is left empty.
        /// </summary>
        private string[] storedAnswerHashes = new string[2];
        private bool passwordChanged = false;
        private string changedPassword = null;

        private TabControl settingsTabs;
        private TabPage generalTab;
        private TabPage policyTab;
        private TabPage emailTab;
        private TabPage hintsTab;
        private TabPage finalizeTab;

        private TextBox pinTextBox;
        private TextBox passwordTextBox;
        private TextBox confirmPasswordTextBox;
        private TextBox watchFolderTextBox;
        private Button browseButton;
        private RadioButton aesRadioButton;
        private RadioButton tripleDesRadioButton;
        private ComboBox passwordTimeoutComboBox;
        private ComboBox auditRetentionComboBox;
        private CheckBox autoLockCheckBox;
        private CheckBox cvdsCheckBox;
        private CheckBox pin4MsgsCheckBox;
        private CheckBox promptOnDropCheckBox;
        private CheckBox runOnStartupCheckBox;

        /// <summary>
        /// Index i holds the box for character i of the policy string.
        /// </summary>
        private CheckBox[] policyCheckBoxes = new CheckBox[11];
        private TextBox customStringsTextBox;

        private TextBox emailAddressTextBox;
        private TextBox emailPasswordTextBox;
        private TextBox ccTextBox;
        private TextBox smtpServerTextBox;
        private TextBox smtpPortTextBox;
        private CheckBox sslCheckBox;
        private CheckBox mailAuditLogsCheckBox;

        private TextBox hint1QuestionTextBox;
        private TextBox hint1AnswerTextBox;
        private TextBox hint2QuestionTextBox;
        private TextBox hint2AnswerTextBox;

        private Label expiryLabel;
        private Label editionLabel;
        private Button registerButton;

        private Button okButton;
        private Button cancelButton;

        public Configuration(bool traces, bool debugflag, string watchFolder)
        {
            this.traces = traces;
            this.debugflag = debugflag;
            if (traces) et.Trace("Configuration", "module entry");

            // Found before LoadSettings, whose Decode calls depend on it.
            this.deviceID = FindDeviceID();

            BuildDialog();
            // Needs the controls that BuildDialog created.
            LoadSettings(watchFolder);
        }

        /// <summary>
        /// True when a new password was typed (twice) on a later run; Form1 then re-locks the vault with it.
        /// </summary>
        public bool PasswordChanged
        {
            get { return this.passwordChanged; }
        }

        /// <summary>
        /// The new password when PasswordChanged is true, otherwise null.
        /// </summary>
        public string ChangedPassword
        {
            get { return this.changedPassword; }
        }

        #region Dialog layout
        private void BuildDialog()
        {
            this.settingsTabs = new TabControl();
            this.settingsTabs.Name = "settingsTabs";
            this.settingsTabs.Location = new Point(8, 8);
            this.settingsTabs.Size = new Size(504, 420);

            // Tabs appear in the order they are added; the Build*Tab methods below fill the pages
            // these calls create, so those methods must run after these calls.
            this.generalTab = NewTab("generalTab", "General");
            this.policyTab = NewTab("policyTab", "Policy");
            this.emailTab = NewTab("emailTab", "E-mail");
            this.hintsTab = NewTab("hintsTab", "Hints");
            this.finalizeTab = NewTab("finalizeTab", "Finalize");

            BuildGeneralTab();
            BuildPolicyTab();
            BuildEmailTab();
            BuildHintsTab();
            BuildFinalizeTab();

            this.okButton = new Button();
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(356, 436);
            this.okButton.Size = new Size(75, 25);
            this.okButton.Click += new EventHandler(okButton_Click);

            this.cancelButton = new Button();
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(437, 436);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.settingsTabs);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);

            this.Text = "IXVETRA Configuration";
            this.ClientSize = new Size(520, 472);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
        }

        private TabPage NewTab(string name, string text)
        {
            TabPage page = new TabPage(text);
            page.Name = name;
            this.settingsTabs.TabPages.Add(page);
            return page;
        }

        private void AddLabel(Control parent, string text, int x, int y, int width, int height)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(x, y);
            label.Size = new Size(width, height);
            parent.Controls.Add(label);
        }

        private TextBox AddTextBox(Control parent, string name, string caption, int y, bool masked)
        {
            // The caption sits 3 pixels lower than the box, so its text lines up with the box's
            // text.
            AddLabel(parent, caption, 10, y + 3, 160, 20);
            TextBox box = new TextBox();
            box.Name = name;
            box.Location = new Point(175, y);
            box.Size = new Size(300, 20);
            if (masked) box.PasswordChar = '*';
            parent.Controls.Add(box);
            return box;
        }

        private CheckBox AddCheckBox(Control parent, string name, string text, int x, int y, int width)
        {
            CheckBox box = new CheckBox();
            box.Name = name;
            box.Text = text;
            box.Location = new Point(x, y);
            box.Size = new Size(width, 22);
            parent.Controls.Add(box);
            return box;
        }

        private ComboBox AddComboBox(Control parent, string name, string caption, string[] items, int y)
        {
            AddLabel(parent, caption, 10, y + 3, 160, 20);
            ComboBox box = new ComboBox();
            box.Name = name;
            // DropDownList allows only listed items, so a selected index always maps into the
            // matching values array.
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Location = new Point(175, y);
            box.Size = new Size(140, 21);
            box.Items.AddRange(items);
            parent.Controls.Add(box);
            return box;
        }

        private void BuildGeneralTab()
        {
            Control page = this.generalTab;

            this.pinTextBox = AddTextBox(page, "pinTextBox", "PIN code:", 12, true);
            this.passwordTextBox = AddTextBox(page, "passwordTextBox", "Password:", 40, true);
            this.confirmPasswordTextBox = AddTextBox(page, "confirmPasswordTextBox", "Password (again):", 68, true);
            AddLabel(page, "At least 8 characters with an upper-case letter, a lower-case letter and a digit.  " +
                "Once set, leave both boxes empty to keep the current password.",
                175, 92, 300, 42);

            this.watchFolderTextBox = AddTextBox(page, "watchFolderTextBox", "Watch folder:", 140, false);
            // Narrowed so the Browse button fits to its right.
            this.watchFolderTextBox.Size = new Size(215, 20);
            this.browseButton = new Button();
            this.browseButton.Name = "browseButton";
            this.browseButton.Text = "Browse...";
            this.browseButton.Location = new Point(395, 138);
            this.browseButton.Size = new Size(80, 24);
            this.browseButton.Click += new EventHandler(browseButton_Click);
            page.Controls.Add(this.browseButton);

            AddLabel(page, "Encryption mode:", 10, 173, 160, 20);
            // Both radio buttons sit on the same page, so checking one unchecks the other.
            this.aesRadioButton = new RadioButton();
            this.aesRadioButton.Name = "aesRadioButton";
            this.aesRadioButton.Text = "AES";
            this.aesRadioButton.Location = new Point(175, 170);
            this.aesRadioButton.Size = new Size(80, 22);
            this.tripleDesRadioButton = new RadioButton();
            this.tripleDesRadioButton.Name = "tripleDesRadioButton";
            this.tripleDesRadioButton.Text = "Triple DES (3DES)";
            this.tripleDesRadioButton.Location = new Point(260, 170);
            this.tripleDesRadioButton.Size = new Size(160, 22);
            page.Controls.Add(this.aesRadioButton);
            page.Controls.Add(this.tripleDesRadioButton);

            this.passwordTimeoutComboBox = AddComboBox(page, "passwordTimeoutComboBox", "Ask for the password after:",
                timeoutTexts, 200);
            this.auditRetentionComboBox = AddComboBox(page, "auditRetentionComboBox", "Keep audit log entries for:",
                retentionTexts, 228);

            this.autoLockCheckBox = AddCheckBox(page, "autoLockCheckBox",
                "Lock the files at risk when the program exits", 10, 262, 465);
            this.cvdsCheckBox = AddCheckBox(page, "cvdsCheckBox",
                "Unlock files into folders by file type (like the vault)", 10, 286, 465);
            this.pin4MsgsCheckBox = AddCheckBox(page, "pin4MsgsCheckBox",
                "Ask for the PIN before sending or decoding secure messages", 10, 310, 465);
            this.promptOnDropCheckBox = AddCheckBox(page, "promptOnDropCheckBox",
                "Ask before securing a document dropped on the icon", 10, 334, 465);
            this.runOnStartupCheckBox = AddCheckBox(page, "runOnStartupCheckBox",
                "Start IXVETRA when I log on", 10, 358, 465);
        }

        private void BuildPolicyTab()
        {
            Control page = this.policyTab;

            AddLabel(page, "Watch and protect these types of files in the watch folder:", 10, 10, 465, 20);
            for (int bit = 0; bit < policyNames.Length; bit++)
            {
                // Rows are 24 pixels apart starting at y 34, so the last of the eleven lands at
                // 274, above the custom-extension label at 306.
                this.policyCheckBoxes[bit] = AddCheckBox(page, policyNames[bit], policyTexts[bit],
                    20, 34 + bit * 24, 440);
            }

            AddLabel(page, "Other file extensions to watch (separated by spaces, e.g. .ABC .XYZ):",
                10, 306, 465, 20);
            this.customStringsTextBox = new TextBox();
            this.customStringsTextBox.Name = "customStringsTextBox";
            this.customStringsTextBox.Location = new Point(20, 330);
            this.customStringsTextBox.Size = new Size(455, 20);
            page.Controls.Add(this.customStringsTextBox);
        }

        private void BuildEmailTab()
        {
            Control page = this.emailTab;

            AddLabel(page, "Secure messages and file transfers are sent through this mail account.",
                10, 10, 465, 20);
            this.emailAddressTextBox = AddTextBox(page, "emailAddressTextBox", "E-mail address:", 38, false);
            this.emailPasswordTextBox = AddTextBox(page, "emailPasswordTextBox", "E-mail password:", 66, true);
            this.ccTextBox = AddTextBox(page, "ccTextBox", "Copy (cc) to:", 94, false);
            this.smtpServerTextBox = AddTextBox(page, "smtpServerTextBox", "SMTP server:", 122, false);
            this.smtpPortTextBox = AddTextBox(page, "smtpPortTextBox", "SMTP port:", 150, false);
            this.smtpPortTextBox.Size = new Size(80, 20);
            this.sslCheckBox = AddCheckBox(page, "sslCheckBox", "Use SSL for the SMTP server", 175, 178, 300);
            this.mailAuditLogsCheckBox = AddCheckBox(page, "mailAuditLogsCheckBox", "Mail the audit logs",
                175, 202, 300);
        }

        private void BuildHintsTab()
        {
            Control page = this.hintsTab;

            AddLabel(page, "Hint questions let you recover a forgotten PIN or password.  They are optional; " +
                "each question needs its answer.  Answers are not case-sensitive and are stored only as a " +
                "hash: leave an answer empty to keep the one already stored.", 10, 10, 465, 56);
            this.hint1QuestionTextBox = AddTextBox(page, "hint1QuestionTextBox", "Question 1:", 76, false);
            this.hint1AnswerTextBox = AddTextBox(page, "hint1AnswerTextBox", "Answer 1:", 104, true);
            this.hint2QuestionTextBox = AddTextBox(page, "hint2QuestionTextBox", "Question 2:", 144, false);
            this.hint2AnswerTextBox = AddTextBox(page, "hint2AnswerTextBox", "Answer 2:", 172, true);
        }

        private void BuildFinalizeTab()
        {
            Control page = this.finalizeTab;

            this.expiryLabel = new Label();
            this.expiryLabel.Name = "expiryLabel";
            this.expiryLabel.Location = new Point(10, 14);
            this.expiryLabel.Size = new Size(465, 40);
            page.Controls.Add(this.expiryLabel);

            this.editionLabel = new Label();
            this.editionLabel.Name = "editionLabel";
            this.editionLabel.Location = new Point(10, 58);
            this.editionLabel.Size = new Size(465, 20);
            page.Controls.Add(this.editionLabel);

            AddLabel(page, "When you have received a new product key by e-mail, enter it here:", 10, 94, 465, 20);
            this.registerButton = new Button();
            this.registerButton.Name = "registerButton";
            this.registerButton.Text = "Enter a product key...";
            this.registerButton.Location = new Point(10, 118);
            this.registerButton.Size = new Size(170, 25);
            this.registerButton.Click += new EventHandler(registerButton_Click);
            page.Controls.Add(this.registerButton);

            AddLabel(page, "Click OK to save the settings.", 10, 160, 465, 20);
        }
        #endregion

        #region Loading the stored settings
        private void LoadSettings(string watchFolder)
        {
            // Opened read-only; null when the key does not exist yet, in which case every value
            // keeps its default.
            RegistryKey subkey = Registry.CurrentUser.OpenSubKey(RegistryPath, false);

            // defaults, used for every value that is not stored yet
            string pin = "";
            string folder = watchFolder;
            string encmode = "AES";
            string timeout = "fifteen";
            string retention = "thirty";
            string autolock = "False";
            string cvds = "False";
            string pin4msgs = "False";
            string promptondrop = "True";
            string runonstartup = "False";
            string policy = DefaultPolicy;
            string custom = "";
            string email = "";
            string emailpwd = "";
            string cc = "";
            string server = "";
            string port = DefaultSmtpPort;
            string ssl = "False";
            string mailaudit = "True";
            string hint1 = "";
            string hint2 = "";
            string expiry = null;
            bool haveProductKey = false;

            this.firstSetup = true;
            if (subkey != null)
            {
                if (traces) et.Trace(indent, "Configuration", "reading the stored settings");
                // First setup depends on whether a Password value is stored, not on whether the
                // key exists.
                this.firstSetup = subkey.GetValue("Password") == null;
                this.storedPassword = Decode(subkey.GetValue("Password") as string);
                // Only the presence of a product key matters here; its value is not decoded.
                haveProductKey = subkey.GetValue("ProductKey") != null;

                // Values written through Encode are decoded here; a value that is missing or fails
                // to decode gives null, and ValueOr then falls back to the default.
                pin = ValueOr(Decode(subkey.GetValue("PIN") as string), pin);
                folder = ValueOr(Decode(subkey.GetValue("DefaultFolder") as string), folder);
                encmode = ValueOr(Decode(subkey.GetValue("EncMode") as string), encmode);
                // These values are stored as plain text, so they are read without Decode.
                timeout = ValueOr(subkey.GetValue("PasswordTimeout") as string, timeout);
                retention = ValueOr(subkey.GetValue("AuditRetention") as string, retention);
                autolock = ValueOr(subkey.GetValue("AutoLock") as string, autolock);
                cvds = ValueOr(subkey.GetValue("CVDS") as string, cvds);
                pin4msgs = ValueOr(subkey.GetValue("PIN4Msgs") as string, pin4msgs);
                promptondrop = ValueOr(subkey.GetValue("PromptOnDrop") as string, promptondrop);
                runonstartup = ValueOr(subkey.GetValue("RunOnStartup") as string, runonstartup);
                policy = ValueOr(Decode(subkey.GetValue("Policy") as string), policy);
                custom = ValueOr(Decode(subkey.GetValue("CustomStrings") as string), custom);
                email = ValueOr(Decode(subkey.GetValue("EmailAddr") as string), email);
                emailpwd = ValueOr(Decode(subkey.GetValue("EmailPwd") as string), emailpwd);
                cc = ValueOr(Decode(subkey.GetValue("ccTo") as string), cc);
                // Maps the no-cc marker back to an empty box.
                if (cc == NoCcValue) cc = "";
                server = ValueOr(Decode(subkey.GetValue("SMTPserver") as string), server);
                port = ValueOr(Decode(subkey.GetValue("SMTPport") as string), port);
                ssl = ValueOr(Decode(subkey.GetValue("SSL") as string), ssl);
                mailaudit = ValueOr(subkey.GetValue("MailAuditLogs") as string, mailaudit);
                hint1 = ValueOr(subkey.GetValue("Hint1") as string, hint1);
                hint2 = ValueOr(subkey.GetValue("Hint2") as string, hint2);
                // Only the hashes are kept; the answer boxes always start empty.
                this.storedAnswerHashes[0] = subkey.GetValue("Hint1Answer") as string;
                this.storedAnswerHashes[1] = subkey.GetValue("Hint2Answer") as string;
                // Kept as decoded text, or null, for ShowLicence.
                expiry = Decode(subkey.GetValue("InstallExpiryDate") as string);
                subkey.Close();
            }
            else
            {
                if (traces) et.Trace(indent, "Configuration", "no stored settings: initial setup");
            }

            // The password boxes are never filled, so they start empty on every run.
            this.pinTextBox.Text = pin;
            this.watchFolderTextBox.Text = folder;
            // Any stored mode other than exactly "AES" selects Triple DES.
            this.aesRadioButton.Checked = encmode == "AES";
            this.tripleDesRadioButton.Checked = encmode != "AES";
            // An unknown word falls back to index 2, the last entry: fifteen minutes and thirty
            // days.
            this.passwordTimeoutComboBox.SelectedIndex = IndexOf(timeoutValues, timeout, 2);
            this.auditRetentionComboBox.SelectedIndex = IndexOf(retentionValues, retention, 2);
            // Booleans are stored through bool.ToString(), so only the exact text "True" checks a
            // box.
            this.autoLockCheckBox.Checked = autolock == "True";
            this.cvdsCheckBox.Checked = cvds == "True";
            this.pin4MsgsCheckBox.Checked = pin4msgs == "True";
            this.promptOnDropCheckBox.Checked = promptondrop == "True";
            this.runOnStartupCheckBox.Checked = runonstartup == "True";

            // A stored policy that is not eleven 0/1 characters, such as "1111", is replaced as a
            // whole by the default.
            if (!IsPolicy(policy)) policy = DefaultPolicy;
            for (int bit = 0; bit < this.policyCheckBoxes.Length; bit++)
                this.policyCheckBoxes[bit].Checked = policy[bit] == '1';
            this.customStringsTextBox.Text = custom;

            this.emailAddressTextBox.Text = email;
            this.emailPasswordTextBox.Text = emailpwd;
            this.ccTextBox.Text = cc;
            this.smtpServerTextBox.Text = server;
            this.smtpPortTextBox.Text = port;
            this.sslCheckBox.Checked = ssl == "True";
            this.mailAuditLogsCheckBox.Checked = mailaudit == "True";

            this.hint1QuestionTextBox.Text = hint1;
            this.hint2QuestionTextBox.Text = hint2;

            ShowLicence(haveProductKey, expiry);
        }

        private void ShowLicence(bool haveProductKey, string expiry)
        {
            // Without a stored product key, no edition is read.
            if (!haveProductKey)
            {
                this.expiryLabel.Text = "Expiry date: the 30-day trial starts when the settings are saved.";
                this.editionLabel.Text = "Edition: trial (unregistered)";
                return;
            }

            int edition = 0;
            try
            {
                ProductType pt = new ProductType();
                // Any exception while reading the edition leaves it at 0, which is shown as trial.
                pt.GetVersion(this.deviceID, traces);
                edition = pt.PrivateKeyValue;
            }
            catch (Exception ex)
            {
                if (traces) et.Trace(indent, "Configuration: edition could not be read", ex.Message, ExternalTrace.WARNING);
            }

            // Only 1 and 2 name an edition; 0 and any other value read as trial.
            switch (edition)
            {
                case 1:
                    this.editionLabel.Text = "Edition: personal";
                    break;
                case 2:
                    this.editionLabel.Text = "Edition: enterprise";
                    break;
                default:
                    this.editionLabel.Text = "Edition: trial (unregistered)";
                    break;
            }

            if (string.IsNullOrEmpty(expiry))
            {
                this.expiryLabel.Text = "Expiry date: not recorded yet (it is set when the program next starts).";
                return;
            }

            this.expiryLabel.Text = "Expiry date: " + expiry;
            // Only edition 0 gets a computed end date. For example, an expiry stored 365 days
            // after installation gives a trial end 30 days after installation.
            if (edition == 0)
            {
                // the program treats a trial key as expiring 335 days before the stored date
                DateTime stored;
                // The stored text is parsed with the current culture; text that does not parse
                // leaves only the raw expiry on the label.
                if (DateTime.TryParse(expiry, out stored))
                    this.expiryLabel.Text += "\nThe trial ends on " + stored.AddDays(-335).ToString() + ".";
            }
        }
        #endregion

        #region Buttons
        private void browseButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.Description = "Choose the folder that IXVETRA watches";
            // The browser starts at the typed folder only when that folder exists.
            if (Directory.Exists(this.watchFolderTextBox.Text))
                fbd.SelectedPath = this.watchFolderTextBox.Text;
            if (fbd.ShowDialog(this) == DialogResult.OK)
                this.watchFolderTextBox.Text = fbd.SelectedPath;
        }

        private void registerButton_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("Configuration", "opening product key registration");
            // The registration answer is only traced; the Finalize labels keep what they showed
            // when this dialog opened.
            Registration registerform = new Registration(true, traces);
            DialogResult result = registerform.ShowDialog(this);
            registerform.Dispose();
            if (traces) et.Trace(indent, "Configuration: product key registration answered", result.ToString());
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("Configuration", "OK clicked");

            // General
            string pin = this.pinTextBox.Text;
            // A blank PIN is refused, but a non-blank one is stored exactly as typed, spaces
            // included.
            if (pin.Trim().Length == 0)
            {
                Refuse("Please enter a PIN code.", this.generalTab, this.pinTextBox);
                return;
            }

            string password = this.passwordTextBox.Text;
            string confirm = this.confirmPasswordTextBox.Text;
            // On first setup a password is required; later, two empty boxes keep the current
            // password.
            if (this.firstSetup && password.Length == 0)
            {
                Refuse("Please enter a password (twice).", this.generalTab, this.passwordTextBox);
                return;
            }
            // Typing in only one box counts as a mismatch, because the other box is empty.
            if (password.Length > 0 || confirm.Length > 0)
            {
                if (password != confirm)
                {
                    Refuse("The two passwords are not the same.  Please type the password twice.",
                        this.generalTab, this.passwordTextBox);
                    return;
                }
                // The strength rule lives in StrongPwdChk; the message repeats the rule shown on
                // the General tab.
                if (!StrongPwdChk.StrongCheck(password, traces, debugflag))
                {
                    Refuse("The password is not strong enough.  It needs at least 8 characters with an " +
                        "upper-case letter, a lower-case letter and a digit.", this.generalTab, this.passwordTextBox);
                    return;
                }
            }

            string folder = this.watchFolderTextBox.Text.Trim();
            // Trimmed before the check, so spaces alone count as empty.
            if (folder.Length == 0)
            {
                Refuse("Please enter the watch folder.", this.generalTab, this.watchFolderTextBox);
                return;
            }
            try
            {
                // Turns a relative entry into an absolute path based on the current directory; a
                // path with invalid characters throws and is refused.
                folder = Path.GetFullPath(folder);
            }
            catch (Exception ex)
            {
                Refuse("The watch folder is not a valid path: " + ex.Message, this.generalTab, this.watchFolderTextBox);
                return;
            }

            // E-mail
            string port = this.smtpPortTextBox.Text.Trim();
            int portnumber;
            // An empty port passes; otherwise the text must parse to a number from 1 to 65535, so
            // "0", "70000" and "25a" are refused.
            if (port.Length > 0 && (!int.TryParse(port, out portnumber) || portnumber < 1 || portnumber > 65535))
            {
                Refuse("The SMTP port must be a number from 1 to 65535.", this.emailTab, this.smtpPortTextBox);
                return;
            }

            // Hints
            string[] questions = { this.hint1QuestionTextBox.Text.Trim(), this.hint2QuestionTextBox.Text.Trim() };
            TextBox[] answerBoxes = { this.hint1AnswerTextBox, this.hint2AnswerTextBox };
            string[] answerHashes = new string[2];
            // Per hint: an answer without a question is refused, and a question with an answer
            // gets a new hash. A question alone keeps the stored hash, or is refused when none
            // exists. With neither, the hash stays null and the hint is deleted on save. A kept
            // hash stays even if the question text was edited.
            for (int i = 0; i < 2; i++)
            {
                string answer = answerBoxes[i].Text.Trim();
                if (questions[i].Length == 0 && answer.Length > 0)
                {
                    Refuse("Hint " + (i + 1) + " has an answer but no question.", this.hintsTab, answerBoxes[i]);
                    return;
                }
                if (questions[i].Length > 0 && answer.Length > 0)
                    answerHashes[i] = HashAnswer(answer);
                else if (questions[i].Length > 0 && !string.IsNullOrEmpty(this.storedAnswerHashes[i]))
                    answerHashes[i] = this.storedAnswerHashes[i];
                else if (questions[i].Length > 0)
                {
                    Refuse("Hint " + (i + 1) + " has a question but no answer.", this.hintsTab, answerBoxes[i]);
                    return;
                }
            }

            // the watch folder must exist
            try
            {
                // Created before any registry write, so a folder that cannot be created stops the
                // save with nothing written.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                    if (traces) et.Trace(indent, "Configuration: watch folder created", folder);
                }
            }
            catch (Exception ex)
            {
                if (traces) et.Trace(indent, "Configuration: watch folder could not be created", ex.Message, ExternalTrace.ERROR);
                Refuse("The watch folder could not be created: " + ex.Message, this.generalTab, this.watchFolderTextBox);
                return;
            }

            StringBuilder policy = new StringBuilder();
            // Appended in check-box order, which is the bit order IsWatched reads.
            foreach (CheckBox box in this.policyCheckBoxes)
                policy.Append(box.Checked ? '1' : '0');
            // Trimmed here; when empty it is written as the no-cc marker.
            string cc = this.ccTextBox.Text.Trim();

            RegistryKey subkey = null;
            try
            {
                // Opens the key for writing, creating it on first setup.
                subkey = Registry.CurrentUser.CreateSubKey(RegistryPath);

                subkey.SetValue("PIN", Encode(pin));
                // The password is written only on first setup; a later change is handed back
                // through PasswordChanged instead.
                if (this.firstSetup)
                {
                    subkey.SetValue("Password", Encode(password));
                    if (traces) et.Trace(indent, "Configuration", "password stored (value not logged)");
                }
                // A product key already present is never overwritten here, whatever its value.
                if (subkey.GetValue("ProductKey") == null)
                {
                    subkey.SetValue("ProductKey", Encode(TrialProductKey));
                    if (traces) et.Trace(indent, TrialProductKey, "trial product key stored");
                }
                subkey.SetValue("EncMode", Encode(this.aesRadioButton.Checked ? "AES" : "3DES"));
                subkey.SetValue("DefaultFolder", Encode(folder));
                subkey.SetValue("Policy", Encode(policy.ToString()));
                // Extensions are stored in upper case.
                subkey.SetValue("CustomStrings", Encode(this.customStringsTextBox.Text.Trim().ToUpperInvariant()));

                subkey.SetValue("EmailAddr", Encode(this.emailAddressTextBox.Text.Trim()));
                subkey.SetValue("EmailPwd", Encode(this.emailPasswordTextBox.Text));
                subkey.SetValue("ccTo", Encode(cc.Length == 0 ? NoCcValue : cc));
                subkey.SetValue("SMTPserver", Encode(this.smtpServerTextBox.Text.Trim()));
                subkey.SetValue("SMTPport", Encode(port));
                subkey.SetValue("SSL", Encode(this.sslCheckBox.Checked ? "True" : "False"));

                // Selected substitutes the last item when nothing is selected, so the array index
                // is always valid.
                subkey.SetValue("AuditRetention", retentionValues[Selected(this.auditRetentionComboBox)]);
                subkey.SetValue("PasswordTimeout", timeoutValues[Selected(this.passwordTimeoutComboBox)]);
                subkey.SetValue("AutoLock", this.autoLockCheckBox.Checked.ToString());
                subkey.SetValue("CVDS", this.cvdsCheckBox.Checked.ToString());
                subkey.SetValue("PIN4Msgs", this.pin4MsgsCheckBox.Checked.ToString());
                subkey.SetValue("PromptOnDrop", this.promptOnDropCheckBox.Checked.ToString());
                subkey.SetValue("MailAuditLogs", this.mailAuditLogsCheckBox.Checked.ToString());
                subkey.SetValue("RunOnStartup", this.runOnStartupCheckBox.Checked.ToString());

                for (int i = 0; i < 2; i++)
                {
                    string qname = "Hint" + (i + 1);
                    // A null hash removes both the question and its answer; the false argument
                    // keeps DeleteValue from throwing when they are absent.
                    if (answerHashes[i] != null)
                    {
                        subkey.SetValue(qname, questions[i]);
                        subkey.SetValue(qname + "Answer", answerHashes[i]);
                    }
                    else
                    {
                        subkey.DeleteValue(qname, false);
                        subkey.DeleteValue(qname + "Answer", false);
                    }
                }
                subkey.Close();
            }
            catch (Exception ex)
            {
                if (traces) et.Trace(indent, "Configuration: settings could not be saved", ex.Message, ExternalTrace.ERROR);
                // Values set before the failure stay in the registry; the dialog stays open, so OK
                // can be clicked again.
                if (subkey != null) subkey.Close();
                MessageBox.Show("The settings could not be saved: " + ex.Message, "Settings not saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (traces) et.Trace(indent, "Configuration", "settings saved");

            // a new password on a later run is handed back to Form1, which re-locks the vault with it
            if (!this.firstSetup && password.Length > 0 && password != this.storedPassword)
            {
                // Flagged only after the save succeeded, and only when the typed password differs
                // from the decoded stored one; retyping the current password changes nothing.
                this.passwordChanged = true;
                this.changedPassword = password;
                if (traces) et.Trace(indent, "Configuration", "a new password was entered (value not logged)");
            }

            // Closes the modal form with OK; every refusal above returns before this point and
            // leaves the form open.
            this.DialogResult = DialogResult.OK;
        }

        private void Refuse(string message, TabPage page, Control control)
        {
            if (traces) et.Trace(indent, "Configuration: settings refused", message, ExternalTrace.WARNING);
            // The tab holding the entry is brought forward before the message, and the control
            // gets focus once the message is closed.
            this.settingsTabs.SelectedTab = page;
            MessageBox.Show(message, "Settings not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            control.Focus();
        }
        #endregion

        #region Helpers
        private static string ValueOr(string value, string fallback)
        {
            // Treats empty like null, so an empty stored value also gets the default.
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static int IndexOf(string[] values, string value, int fallback)
        {
            int index = Array.IndexOf(values, value);
            // Array.IndexOf gives -1 for a value not in the array, including null, and that maps
            // to the fallback.
            return index < 0 ? fallback : index;
        }

        private static int Selected(ComboBox box)
        {
            // No selection maps to the last item, matching the load-time fallback.
            return box.SelectedIndex < 0 ? box.Items.Count - 1 : box.SelectedIndex;
        }

        private static bool IsPolicy(string policy)
        {
            // Exactly eleven characters, one per check box; null also fails.
            if (policy == null || policy.Length != 11) return false;
            foreach (char c in policy)
                if (c != '0' && c != '1') return false;
            return true;
        }

        // SHA-256 hex of the trimmed, lower-cased answer (HintRecovery compares the same hash)
        private static string HashAnswer(string answer)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Trimming and lower-casing make "  Blue " and "blue" produce the same
                // 64-character lowercase hex string.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(answer.Trim().ToLowerInvariant()));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        // the registry cipher of Form1.Encode
        private string Encode(string cleartext)
        {
            // The device ID is the pass phrase; every other argument must match the Decrypt call
            // below, or stored values will not read back.
            return StringEncDec.Encrypt(cleartext, this.deviceID, "JalveVo", "SHA1", 2, "fafafafafafafafa", 256);
        }

        // the registry cipher of Form1.Decode; a value that does not decode reads as absent
        private string Decode(string ciphertext)
        {
            // Missing and empty values return null without an attempt to decrypt.
            if (string.IsNullOrEmpty(ciphertext)) return null;
            try
            {
                return StringEncDec.Decrypt(ciphertext, this.deviceID, "JalveVo", "SHA1", 2, "fafafafafafafafa", 256);
            }
            catch (Exception ex)
            {
                if (traces) et.Trace(indent, "Configuration: a stored value could not be decoded", ex.Message, ExternalTrace.WARNING);
                return null;
            }
        }

        // the device ID as the Form1 constructor finds it: first non-empty ProcessorId, else the fallback
        private string FindDeviceID()
        {
            string id = null;
            try
            {
                id = QueryProcessorId();
            }
            catch (Exception ex)
            {
                if (traces) et.Trace(indent, "Configuration: device ID lookup failed", ex.Message, ExternalTrace.WARNING);
            }
            // A failed lookup and an empty result both fall back to the fixed ID.
            if (string.IsNullOrEmpty(id)) id = FallbackDeviceID;
            return id;
        }

        /// <summary>
        /// Not inlined, so any failure to load System.Management arises when this method is first
        /// called, inside FindDeviceID's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string QueryProcessorId()
        {
            ManagementClass mc = new ManagementClass("Win32_Processor");
            // Returns the first instance with a non-empty ProcessorId, or null when none has one.
            foreach (ManagementObject mo in mc.GetInstances())
            {
                object value = mo.Properties["ProcessorId"].Value;
                if (value != null && value.ToString().Length > 0)
                    return value.ToString();
            }
            return null;
        }
        #endregion
    }
}
