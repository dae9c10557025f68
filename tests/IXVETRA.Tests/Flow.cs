using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>What a user types at the program's start, and where the program keeps its files.</summary>
    public static class Flow
    {
        public const string Pin = "2468";
        public const string Password = "Secret123";
        public const string HintAnswer = "Rex";

        public static string Home { get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }
        public static string WatchFolder { get { return Path.Combine(Home, "My Vault", "My WatchFolder"); } }

        public static string Vault(bool tripleDes, params string[] parts)
        {
            string path = Path.Combine(Home, "My Vault", tripleDes ? "TripleDESVault" : "AESVault");
            foreach (string part in parts)
                path = Path.Combine(path, part);
            return path;
        }

        /// <summary>Writes a file (and its folder) in the WatchFolder; returns its path.</summary>
        public static string Put(string relative, string text)
        {
            string path = Path.Combine(WatchFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static void Ok(Form f)
        {
            Ui.Click(f, "okButton");
        }

        /// <summary>The first start: the settings dialog filled as a user fills it (more: the test's own choices).</summary>
        public static Ui FirstRun(Action<Configuration> more = null)
        {
            return new Ui()
                .On<AboutBox>(Ok)
                .On<Configuration>(f =>
                {
                    Ui.Set(f, "pinTextBox", Pin);
                    Ui.Set(f, "passwordTextBox", Password);
                    Ui.Set(f, "confirmPasswordTextBox", Password);
                    Ui.Set(f, "hint1QuestionTextBox", "Name of your first dog?");
                    Ui.Set(f, "hint1AnswerTextBox", HintAnswer);
                    if (more != null)
                        more(f);
                    Ok(f);
                })
                .OnMessage("The settings were saved.")
                .On<DaysLeft>(Ok);
        }

        /// <summary>A later start: the about box and the licence status.</summary>
        public static Ui Restart()
        {
            return new Ui().On<AboutBox>(Ok).On<DaysLeft>(Ok);
        }

        /// <summary>E-mail settings pointing at the test's SMTP server (port in IXV_SMTP_PORT).</summary>
        public static void Mail(Configuration f, string address, string port = null)
        {
            Ui.Set(f, "emailAddressTextBox", address);
            Ui.Set(f, "emailPasswordTextBox", "mailpass");
            Ui.Set(f, "smtpServerTextBox", "127.0.0.1");
            Ui.Set(f, "smtpPortTextBox", port ?? Environment.GetEnvironmentVariable("IXV_SMTP_PORT"));
            Ui.Check(f, "sslCheckBox", false);
        }

        public static Ui EnterPin(this Ui ui, string pin = Pin)
        {
            return ui.On<PIN>(f => { Ui.Set(f, "pinTextBox", pin); Ok(f); });
        }

        public static Ui EnterPassword(this Ui ui, string password = Password)
        {
            return ui.On<PwdEntry>(f => { Ui.Set(f, "passwordTextBox", password); Ok(f); });
        }

        /// <summary>Adds a contact to the key ring, then chooses it.</summary>
        public static void AddContact(KeyRing f, string name, string organisation, string email)
        {
            Ui.Set(f, "nameTextBox", name);
            Ui.Set(f, "organisationTextBox", organisation);
            Ui.Set(f, "emailTextBox", email);
            Ui.Later(f, () =>
            {
                Ui.Find<Button>(f, "addButton").PerformClick();
                Ui.Find<ListBox>(f, "contactsListBox").SelectedIndex = 0;
                Ui.Find<Button>(f, "chooseButton").PerformClick();
            });
        }

        /// <summary>Chooses the list entry whose text holds part, then clicks the button.</summary>
        public static void Choose(Form f, string list, string part, string button)
        {
            ListBox box = Ui.Find<ListBox>(f, list);
            int found = -1;
            for (int i = 0; i < box.Items.Count; i++)
                if (box.Items[i].ToString().Contains(part))
                    found = i;
            Assert.True(found >= 0, part + " is not in " + list);
            box.SelectedIndex = found;
            Ui.Click(f, button);
        }

        /// <summary>Opens the icon's context menu as a right click does (its opening scans the WatchFolder).</summary>
        public static string OpenMenu(Form1 main)
        {
            ContextMenuStrip menu = (ContextMenuStrip)Ui.Get(main, "contextMenuStrip1");
            menu.Show(main, new System.Drawing.Point(5, 5));
            string first = menu.Items[0].Text;
            menu.Close();
            return first;
        }
    }
}
