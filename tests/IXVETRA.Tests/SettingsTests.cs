/*
 * Runs whole-program scenarios through the real dialogs. Each Fact passes Child.Run a
 * "Class.Method" name and a fresh home from Child.NewHome; the named static method queues the
 * dialogs it expects on a Ui, then calls Start. Ui answers dialogs strictly in queue order, so
 * each chain must list them as the program opens them, and an unqueued dialog fails the scenario.
 * Once the main window shows, the script clicks menu items and reads private fields, registry
 * values and files to confirm what the dialogs saved.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>The settings dialog, the session log, the contacts and the smaller menu jobs.</summary>
    public class SettingsTests
    {
        [Fact]
        public void FirstRunRefusesAnEmptyPinOrPasswordAndEveryValueSavedIsReadBack()
        {
            // The method is found by its name string, so renaming ReadBack means changing this
            // string too.
            Child.Run("SettingsTests.ReadBack", Child.NewHome());
        }

        /// <summary>
        /// The first settings dialog is confirmed three times: empty, it gives the PIN message;
        /// with only the PIN set, the password message; then the full form is saved.
        /// </summary>
        static void ReadBack()
        {
            string watched = Path.Combine(Flow.Home, "Watched");
            Ui ui = new Ui()
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<Configuration>(f => Ui.Click(f, "okButton"))
                .OnMessage("Please enter a PIN code.")
                .On<Configuration>(f => { Ui.Set(f, "pinTextBox", Flow.Pin); Ui.Click(f, "okButton"); })
                .OnMessage("Please enter a password")
                .On<Configuration>(f =>
                {
                    Ui.Set(f, "passwordTextBox", Flow.Password);
                    Ui.Set(f, "confirmPasswordTextBox", Flow.Password);
                    Ui.Set(f, "watchFolderTextBox", watched);
                    Ui.Check(f, "tripleDesRadioButton", true);
                    Ui.Check(f, "spreadsheetsCheckBox", false);
                    Ui.Check(f, "sourceScriptsCheckBox", true);
                    Ui.Set(f, "customStringsTextBox", ".XYZ");
                    // Index 1 of the timeout list must become a PasswordTimerInterval of 10, and
                    // index 0 of the retention list an AuditPurge of 3, as asserted below.
                    Ui.Find<ComboBox>(f, "passwordTimeoutComboBox").SelectedIndex = 1;
                    Ui.Find<ComboBox>(f, "auditRetentionComboBox").SelectedIndex = 0;
                    Ui.Check(f, "pin4MsgsCheckBox", true);
                    Ui.Check(f, "promptOnDropCheckBox", false);
                    Flow.Mail(f, "me@example.org", "2525");
                    Ui.Set(f, "ccTextBox", "boss@example.org");
                    Ui.Click(f, "okButton");
                })
                .OnMessage("The settings were saved.")
                .On<DaysLeft>(f => Ui.Click(f, "okButton"));
            ui.Start(main =>
            {
                Assert.Equal(Flow.Pin, Ui.Get(main, "PinCode"));
                Assert.Equal(Flow.Password, Ui.Get(main, "IXVETRAPassword").ToString());
                Assert.Equal(watched, Ui.Get(main, "defaultfolder").ToString());
                Assert.True((bool)Ui.Get(main, "TripleDES"));
                // The file-type check boxes are stored as this one string of 0s and 1s; it
                // reflects spreadsheets off and source scripts on.
                Assert.Equal("10110000010", Ui.Get(main, "ckbxstatus").ToString());
                Assert.Equal(".XYZ", Ui.Get(main, "UserCustomString").ToString());
                Assert.Equal(10, Ui.Get(main, "PasswordTimerInterval"));
                Assert.Equal(3, Ui.Get(main, "AuditPurge"));
                Assert.True((bool)Ui.Get(main, "PIN4Msgs"));
                Assert.False((bool)Ui.Get(main, "PromptOnDrop"));
                Assert.Equal("me@example.org", Ui.Get(main, "emailAddress"));
                Assert.Equal("boss@example.org", Ui.Get(main, "ccAddress"));
                Assert.Equal("127.0.0.1", Ui.Get(main, "smtpbox"));
                Assert.Equal("2525", Ui.Get(main, "smtpport"));
                Assert.False((bool)Ui.Get(main, "SSLValue"));
                // The watcher must already point at the new folder, with no restart.
                Assert.Equal(watched, ((FileSystemWatcher)Ui.Get(main, "MyFileWatcher")).Path);

                object key = Registry.CurrentUser.OpenSubKey(@"Software\IXVETRA3.0").GetValue("ProductKey");
                // ProductType is internal and has a non-public constructor, hence Activator with
                // nonPublic true.
                object productType = Activator.CreateInstance(typeof(Form1).Assembly.GetType("IXVETRA.ProductType"), true);
                // GetVersion receives the device id before Decode is asked to read the stored
                // ProductKey value.
                Ui.Call(productType, "GetVersion", Ui.Get(main, "DeviceID"), false);
                Assert.Equal(Ui.Get(main, "productkey"), Ui.Call(productType, "Decode", key));
                // Characters 18 and 19 of the product key, taken with Substring(18, 2), must read
                // 07.
                Assert.Equal("07", ((string)Ui.Get(main, "productkey")).Substring(18, 2));
            });
        }

        [Fact]
        public void SettingsFromTheMenuTakeEffectAndAPasswordChangeUnlocksTheVaultWithTheOldOne()
        {
            Child.Run("SettingsTests.ChangePassword", Child.NewHome());
        }

        /// <summary>
        /// A file named TripleDES sits where the password change wants to make a folder, so the
        /// first change fails. The script deletes the file before the second attempt, which must
        /// then succeed.
        /// </summary>
        static void ChangePassword()
        {
            Flow.Put("report.txt", "quarterly numbers");
            Flow.Put("TripleDES", "a file where the password change puts its folder");
            string edition = null;
            Ui ui = Flow.FirstRun()
                .EnterPin()
                .On<Configuration>(f =>
                {
                    Ui.Set(f, "passwordTextBox", "NewSecret9");
                    Ui.Set(f, "confirmPasswordTextBox", "NewSecret9");
                    Ui.Click(f, "okButton");
                })
                .OnMessage("Exception creating TripleDES")
                .EnterPin()
                .On<Configuration>(f =>
                {
                    // The edition label is read during the dialog and asserted only after the menu
                    // call returns, as the handler runs while the dialog is open.
                    edition = Ui.Find<Label>(f, "editionLabel").Text;
                    Assert.Equal(Flow.Pin, Ui.Find<TextBox>(f, "pinTextBox").Text);
                    // Index 0 of the timeout list must give a PasswordTimerInterval of 5.
                    Ui.Find<ComboBox>(f, "passwordTimeoutComboBox").SelectedIndex = 0;
                    Ui.Set(f, "passwordTextBox", "NewSecret9");
                    Ui.Set(f, "confirmPasswordTextBox", "NewSecret9");
                    Ui.Click(f, "okButton");
                })
                .OnMessage("PLEASE READ THIS NOTICE CAREFULLY")
                .OnMessage("The password has been changed to NewSecret9");
            ui.Start(main =>
            {
                // Securing the items at risk moves report.txt out of the watch folder, so it must
                // be gone before any password change.
                Ui.Menu(main, "secureItemsAtRiskToolStripMenuItem");
                Assert.False(File.Exists(Path.Combine(Flow.WatchFolder, "report.txt")));

                Ui.Menu(main, "settingsToolStripMenuItem");
                Assert.Equal(Flow.Password, Ui.Get(main, "IXVETRAPassword").ToString());
                Assert.Equal(Flow.Password, Ui.Call(main, "Decode", Registry.CurrentUser.OpenSubKey(@"Software\IXVETRA3.0").GetValue("Password")));
                File.Delete(Path.Combine(Flow.WatchFolder, "TripleDES"));

                Ui.Menu(main, "settingsToolStripMenuItem");
                Assert.Equal("Edition: trial (unregistered)", edition);
                Assert.Equal(5, Ui.Get(main, "PasswordTimerInterval"));
                Assert.Equal("NewSecret9", Ui.Get(main, "IXVETRAPassword").ToString());
                // After the change to NewSecret9, the file secured under the old password must be
                // back in the watch folder with its text intact.
                Assert.Equal("quarterly numbers", File.ReadAllText(Path.Combine(Flow.WatchFolder, "report.txt")));
                object stored = Registry.CurrentUser.OpenSubKey(@"Software\IXVETRA3.0").GetValue("Password");
                Assert.Equal("NewSecret9", Ui.Call(main, "Decode", stored));
            });
        }

        [Fact]
        public void TheSessionLogListsWhatWasDone()
        {
            Child.Run("SettingsTests.SessionLog", Child.NewHome());
        }

        /// <summary>
        /// Seeds audit.xml with an entry dated 40 days back; the session log must not list it,
        /// while the cancelled PIN entry must appear.
        /// </summary>
        static void SessionLog()
        {
            string data = Path.Combine(Flow.Home, "My Vault", "Data");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "audit.xml"), "<AuditLog><Entry date=\"" + DateTime.Now.AddDays(-40).ToString("o") +
                "\" user=\"me\" what=\"OLD ENTRY\" detail=\"-\" result=\"-\"/></AuditLog>");
            string entries = "";
            Ui ui = Flow.FirstRun()
                .On<PIN>(f => Ui.Click(f, "cancelButton"))
                .OnMessage("Your PIN code was not accepted.")
                .Add("session log", f => f.Text == "View Session Log", f =>
                {
                    foreach (ListViewItem item in Ui.Find<ListView>(f, "auditListView").Items)
                        foreach (ListViewItem.ListViewSubItem sub in item.SubItems)
                            entries += sub.Text + "|";
                    Ui.Click(f, "closeButton");
                });
            ui.Start(main =>
            {
                // Opening settings asks for the PIN; cancelling it is what writes the "User
                // cancelled PIN Entry" entry.
                Ui.Menu(main, "settingsToolStripMenuItem");
                Ui.Menu(main, "auditLogReviewToolStripMenuItem");
                Assert.Contains("User cancelled PIN Entry", entries);
                Assert.DoesNotContain("OLD ENTRY", entries);
            });
        }

        [Fact]
        public void AContactAddedToTheKeyRingCanBeChosen()
        {
            Child.Run("SettingsTests.Contacts", Child.NewHome());
        }

        static void Contacts()
        {
            Ui ui = Flow.FirstRun()
                .On<KeyRing>(f => Flow.AddContact(f, "Ann Other", "Acme", "ann@example.org"))
                .OnMessage("ann@example.org");
            ui.Start(main =>
            {
                Ui.Menu(main, "contactsKeyRingToolStripMenuItem");
                // KeyRing.txt stores each contact as name, company and address joined by '|'.
                Assert.Contains("Ann Other|Acme|ann@example.org", File.ReadAllText(Path.Combine(Flow.Home, "My Vault", "Data", "KeyRing.txt")));
            });
        }

        [Fact]
        public void HideShowOpenHelpAboutRemindersIdleTimeoutAndTraces()
        {
            // Child.Stubs makes launched programs print to the output. The pattern needs the
            // explorer line naming My Vault, then My WatchFolder, with '.' matching either
            // separator, and a later line holding "total".
            string output = Child.Run("SettingsTests.SmallJobs", Child.NewHome(), Child.Stubs());
            Assert.Matches("explorer.exe stand-in: .*My Vault.My WatchFolder\n.*total", output);
        }

        static void SmallJobs()
        {
            Flow.Put("note.txt", "at risk");
            // The queued order follows the script: help, about, the at-risk notice from the timer
            // tick, the change notice from OnChanged, then a password for the first trace toggle.
            Ui ui = Flow.FirstRun()
                .On<HelpForm>(f => Ui.Click(f, "okButton"))
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<AtRisk>(f => Ui.Click(f, "okButton"))
                .On<ChangeNotice>(f => Ui.Click(f, "okButton"))
                .EnterPassword()
                .OnMessage("Traces have been activated.")
                .OnMessage("Traces have been de-activated.");
            ui.Start(main =>
            {
                Ui.Menu(main, "HidetoolStripMenuItem1");
                Assert.False(main.Visible);
                Assert.True(((NotifyIcon)Ui.Get(main, "notifyIcon1")).Visible);
                Assert.NotNull(((NotifyIcon)Ui.Get(main, "notifyIcon1")).Icon);
                Ui.Menu(main, "ShowtoolStripMenuItem1");
                Assert.True(main.Visible);
                Ui.Menu(main, "openWatchFolderInExplorerToolStripMenuItem");
                Ui.Menu(main, "helpToolStripMenuItem");
                Ui.Menu(main, "aboutToolStripMenuItem");

                Flow.OpenMenu(main);
                // note.txt was put in the watch folder, so this tick opens the AtRisk dialog, and
                // the change event after it opens the ChangeNotice.
                Ui.Call(main, "AtRiskTimer_Tick", main, EventArgs.Empty);
                Ui.Call(main, "OnChanged", main, new FileSystemEventArgs(WatcherChangeTypes.Changed, Flow.WatchFolder, "note.txt"));

                // The tick marks the password expired, so the first Shift+Alt+F12 asks for the
                // password; entering it clears PasswordExpired and turns traces on.
                Ui.Call(main, "PasswordTimer_Tick", main, EventArgs.Empty);
                Assert.True((bool)Ui.Get(main, "PasswordExpired"));
                Ui.Call(main, "OnKeyDown", new KeyEventArgs(Keys.F12 | Keys.Shift | Keys.Alt));
                Assert.True(main.traces);
                Assert.False((bool)Ui.Get(main, "PasswordExpired"));

                // With traces on, the change handler must write its name to trace.log.
                Ui.Call(main, "OnChanged", main, new FileSystemEventArgs(WatcherChangeTypes.Changed, Flow.WatchFolder, "note.txt"));
                Assert.Contains("OnChanged", File.ReadAllText(Path.Combine(Flow.Home, "My Vault", "Data", "trace.log")));
                // No second password step is queued, so turning traces off must not ask for one.
                Ui.Call(main, "OnKeyDown", new KeyEventArgs(Keys.F12 | Keys.Shift | Keys.Alt));
                Assert.False(main.traces);
            });
        }
    }
}
