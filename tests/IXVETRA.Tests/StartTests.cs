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
            Child.Run("StartTests.FirstStart", home);
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "AESVault", "~work")));
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "TripleDESVault", "fav")));
            Assert.True(Directory.Exists(Path.Combine(home, "My Vault", "Data")));
            Assert.False(Directory.Exists(Path.Combine(home, "\\My Vault")));
            Child.Run("StartTests.SecondStart", home);
        }

        static void FirstStart()
        {
            string status = null;
            Ui ui = Flow.FirstRun();
            ui.Start(main =>
            {
                Assert.True(main.Visible);
                Assert.Equal(15, ((ContextMenuStrip)Ui.Get(main, "contextMenuStrip1")).Items.Count);
                Assert.Equal("F0F1F2F3F4F5F6F7", Ui.Get(main, "DeviceID"));
                main.Top = 77;
                main.Left = 99;
                Ui.Menu(main, "exitToolStripMenuItem");
                Assert.False(((NotifyIcon)Ui.Get(main, "notifyIcon1")).Visible);
            });
        }

        static void SecondStart()
        {
            string status = null;
            Ui ui = new Ui()
                .On<AboutBox>(f => Ui.Click(f, "okButton"))
                .On<DaysLeft>(f => { status = Ui.Find<Label>(f, "statusLabel").Text; Ui.Click(f, "okButton"); });
            ui.Start(main =>
            {
                Assert.Matches("You have (29|30) days remaining", status);
                Assert.Equal(Flow.Pin, Ui.Get(main, "PinCode"));
                Assert.Equal(77, main.Top);
                Assert.Equal(99, main.Left);
            });
        }

        [Fact]
        public void CancellingTheFirstSettingsEndsTheProgram()
        {
            string output = Child.Run("StartTests.CancelFirstSettings", Child.NewHome(), expectPass: false);
            Assert.Contains("ANSWERED message 'Program will exit'", output);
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

        [Fact]
        public void AnExpiredLicenceRefusesEveryKeyAndEndsTheProgram()
        {
            string home = Child.NewHome();
            Child.Run("StartTests.FirstStart", home);
            string output = Child.Run("StartTests.Expired", home, expectPass: false);
            Assert.Contains("ANSWERED message 'The product key was not changed.'", output);
            Assert.DoesNotContain("SCRIPT DONE", output);
            Assert.DoesNotContain("UNEXPECTED", output);
            Assert.Contains("Forced exit", File.ReadAllText(Path.Combine(home, "My Vault", "Data", "audit.xml")));
        }

        static void Expired()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\IXVETRA3.0");
            key.SetValue("InstallExpiryDate", StringEncDec.Encrypt(DateTime.Now.AddDays(-1).ToString(), "F0F1F2F3F4F5F6F7",
                "JalveVo", "SHA1", 2, "fafafafafafafafa", 256));
            key.Flush();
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
