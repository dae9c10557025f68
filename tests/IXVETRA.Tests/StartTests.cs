/*
 * Runs the program's start paths as separate scenarios through Child.Run. FirstStart goes through
 * the first-run settings and builds the vault folders; SecondStart then reuses the same home and
 * must skip straight to the licence notice. Scenarios ended by the program's own exit print no
 * result, so they run with expectPass false and are judged from the output. ExpiresIn rewrites the
 * stored expiry date to drive the renewal and expiry paths.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>The program's start: first-run settings, licence status, exit and the second start.</summary>
    public class StartTests
    {
        [Fact]
        public void FirstStartSavesSettingsThenSecondStartGoesStraightToTheIcon()
        {
            string home = Child.NewHome();
            StartAndExit(home);
            // draft.txt, left in the watch folder, must end up as draft_txt.cry in the vault's
            // text-files folder.
            Assert.True(File.Exists(Path.Combine(home, "My Vault", "AESVault", "TEXTFILES", "draft_txt.cry")));
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "My WatchFolder")));
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "AESVault", "~work")));
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "TripleDESVault", "fav")));
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "Data")));
            // Path.Combine returns a rooted second argument on its own, so this checks that no My
            // Vault folder exists at the drive root.
            Assert.False(Directory.Exists(Path.Combine(home, "\\My Vault")));
            // Same home, so the settings saved by the first start are already in place.
            Child.Run("StartTests.SecondStart", home);
        }

        /// <summary>The first start, ended with the menu's Exit.</summary>
        static void StartAndExit(string home)
        {
            // The menu's Exit ends the process mid-script, so SCRIPT DONE and a pass line never
            // appear; instead the output must end with EXIT 0 and show no unexpected dialog or
            // exception.
            string output = Child.Run("StartTests.FirstStart", home, expectPass: false);
            Assert.True(output.Contains("ANSWERED DaysLeft") && output.EndsWith("EXIT 0") && !output.Contains("SCRIPT DONE") &&
                !output.Contains("UNEXPECTED") && !output.Contains("Exception"), output);
        }

        static void FirstStart()
        {
            Flow.Put("draft.txt", "left at risk");
            Ui ui = Flow.FirstRun(f => Ui.Check(f, "autoLockCheckBox", true));
            ui.Start(main =>
            {
                Assert.True(main.Visible);
                ContextMenuStrip menu = (ContextMenuStrip)Ui.Get(main, "contextMenuStrip1");
                // The tray menu must have 15 items, and the device id must read F0F1F2F3F4F5F6F7,
                // the key the cipher tests and ExpiresIn use.
                Assert.Equal(15, menu.Items.Count);
                Assert.Equal("F0F1F2F3F4F5F6F7", Ui.Get(main, "DeviceID"));

                Ui.Call(main, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0));
                Assert.True(menu.Visible);
                menu.Close();
                main.Location = new System.Drawing.Point(100, 80);
                // Pressing at (10,10) and moving to (30,15) shifts the window by 20 and 5, from
                // (100,80) to (120,85).
                Ui.Call(main, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                Ui.Call(main, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 15, 0));
                Assert.Equal(new System.Drawing.Point(120, 85), main.Location);

                Ui.Menu(main, "exitToolStripMenuItem");
            });
        }

        static void SecondStart()
        {
            const string outlook = @"Software\Microsoft\Office\12.0\Outlook\Security\";
            // The program must extend this Level1Remove value with its own extensions, giving
            // exe;bat;cry;cry2;cry3;.
            Registry.CurrentUser.CreateSubKey(outlook).SetValue("Level1Remove", "exe;bat");
            string status = null;
            Ui ui = new Ui()
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<DaysLeft>(f => { status = Ui.Find<Label>(f, "statusLabel").Text; Ui.Click(f, "okButton"); });
            ui.Start(main =>
            {
                // Either 29 or 30 days remaining is accepted.
                Assert.Matches("You have (29|30) days remaining", status);
                Assert.Equal(Flow.Pin, Ui.Get(main, "PinCode"));
                // The drag in FirstStart must survive exit and restart as Top 85 and Left 120.
                Assert.Equal(85, main.Top);
                Assert.Equal(120, main.Left);
                Assert.Equal("exe;bat;cry;cry2;cry3;", Registry.CurrentUser.OpenSubKey(outlook).GetValue("Level1Remove"));
            });
        }

        [Fact]
        public void CancellingTheFirstSettingsEndsTheProgram()
        {
            string output = Child.Run("StartTests.CancelFirstSettings", Child.NewHome(), expectPass: false);
            Assert.Contains("ANSWERED message 'Program will exit'", output);
            Assert.EndsWith("EXIT 0", output);
            Assert.DoesNotContain("SCRIPT DONE", output);
            Assert.DoesNotContain("UNEXPECTED", output);
            Assert.DoesNotContain("Exception", output);
        }

        static void CancelFirstSettings()
        {
            new Ui()
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<Configuration>(f => Ui.Click(f, "cancelButton"))
                .OnMessage("Program will exit")
                .Start(main => { });
        }

        /// <summary>
        /// Writes the expiry date, encrypted with the device id and the cipher arguments the
        /// program reads with. Flush makes the value reach the registry before the program starts.
        /// </summary>
        static void ExpiresIn(int days)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\IXVETRA3.0");
            key.SetValue("InstallExpiryDate", StringEncDec.Encrypt(DateTime.Now.AddDays(days).ToString(), "F0F1F2F3F4F5F6F7",
                "JalveVo", "SHA1", 2, "fafafafafafafafa", 256));
            key.Flush();
        }

        [Fact]
        public void ATrialAboutToEndOffersTheShopThroughTheBrowser()
        {
            string home = Child.NewHome();
            StartAndExit(home);
            string output = Child.Run("StartTests.Renew", home, Child.Stubs());
            Assert.Contains("iexplore.exe stand-in: would open http://jalvatrollc.example/product/buyakey.html", output);
        }

        static void Renew()
        {
            // With 340 days left, start must still offer renewal; answering Yes has the browser
            // line appear in the output.
            ExpiresIn(340);
            new Ui()
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<DaysLeft>(f => Ui.Click(f, "okButton"))
                .OnMessage("days before your license expires", "Yes")
                .OnMessage("After you have received an email with your new key")
                .Start(main => { });
        }

        [Fact]
        public void AnExpiredLicenceRefusesEveryKeyAndEndsTheProgram()
        {
            string home = Child.NewHome();
            StartAndExit(home);
            string output = Child.Run("StartTests.Expired", home, expectPass: false);
            Assert.Contains("ANSWERED message 'The product key was not changed.'", output);
            Assert.EndsWith("EXIT 0", output);
            Assert.DoesNotContain("SCRIPT DONE", output);
            Assert.DoesNotContain("UNEXPECTED", output);
            Assert.Contains("Forced exit", File.ReadAllText(Path.Combine(home, "My Vault", "Data", "audit.xml")));
        }

        static void Expired()
        {
            // A date one day past makes the licence expired; answering Yes opens the registration
            // dialog. The key entered there is refused, and the program exits itself, logging
            // "Forced exit" to audit.xml.
            ExpiresIn(-1);
            new Ui()
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<DaysLeft>(f => Ui.Click(f, "okButton"))
                .OnMessage("Your product license has expired", "Yes")
                .On<Registration>(f => { Ui.Set(f, "keyTextBox", "ABCDE-FGHIJ-KLMNO-08"); Ui.Click(f, "registerButton"); })
                .OnMessage("could not be validated")
                .OnMessage("The product key was not changed.")
                .Start(main => { });
        }
    }
}
