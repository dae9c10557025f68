/*
 * Drives whole user journeys of the program against a Mailbox server, running each scenario in a
 * child process through Child.Run. A scenario lists handlers for the dialogs and messages it
 * expects, in order, then starts the program and acts on its main form. Facts that pass one home
 * to several scenarios depend on their order, since each later run finds the settings, vault and
 * registry the earlier one left. All runs of a fact share one Mailbox folder, so mail sent in one
 * run is read in the next.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>Secure messages, problem reports and the secure file transfer, through the test's SMTP server.</summary>
    public class MessagingTests
    {
        static string Audit()
        {
            return File.ReadAllText(Path.Combine(Flow.Home, "My Vault", "Data", "audit.xml"));
        }

        [Fact]
        public void AMessageIsMailedEncryptedAndOnlyItsRecipientDecodesIt()
        {
            using (Mailbox mail = new Mailbox())
            {
                // Each run gets a fresh home and so starts with the first-run settings; only the
                // shared mail folder links Send to Decode.
                Child.Run("MessagingTests.NoMailSettings", Child.NewHome());
                Child.Run("MessagingTests.Send", Child.NewHome(), mail.Env);
                Child.Run("MessagingTests.Decode", Child.NewHome(), mail.Env);
            }
        }

        static void NoMailSettings()
        {
            // The first run leaves the e-mail settings empty, so sending a message is refused.
            Flow.FirstRun()
                .OnMessage("Email settings appear to be invalid")
                .Start(main => Ui.Menu(main, "sendSecureMessageToolStripMenuItem"));
        }

        static void Send()
        {
            // With pin4MsgsCheckBox set, the script expects PIN prompts. The first send lacks a
            // recipient, so "Please provide" is expected, and the second SendMsg handler fills in
            // the recipient and sends again.
            Ui ui = Flow.FirstRun(f => { Flow.Mail(f, "alice@example.org"); Ui.Check(f, "pin4MsgsCheckBox", true); })
                .EnterPin()
                .On<SendMsg>(f => { Ui.Set(f, "messageTextBox", "meet at noon"); Ui.Click(f, "sendButton"); })
                .OnMessage("Please provide")
                .On<SendMsg>(f =>
                {
                    Ui.Set(f, "toTextBox", "bob@example.org");
                    Ui.Set(f, "messageTextBox", "meet at noon");
                    Ui.Click(f, "sendButton");
                })
                .EnterPin()
                .EnterPassword()
                .On<DecryptMsg>(f => Ui.Later(f, () =>
                {
                    // The sender's own installation tries to decode the mail it sent to the other
                    // address and must fail with "could not be decrypted"; cancel then closes the
                    // dialog.
                    Ui.Find<TextBox>(f, "inputTextBox").Text = Mailbox.Body(Mailbox.MessageTo("bob@example.org"));
                    Ui.Find<Button>(f, "decryptButton").PerformClick();
                    Ui.Find<Button>(f, "cancelButton").PerformClick();
                }))
                .OnMessage("could not be decrypted");
            ui.Start(main =>
            {
                Ui.Menu(main, "sendSecureMessageToolStripMenuItem");
                string message = Mailbox.MessageTo("bob@example.org");
                Assert.DoesNotContain("meet at noon", message);
                Assert.Contains("Recipient: bob@example.org", Audit());
                Ui.Menu(main, "decodeSecuredMessageToolStripMenuItem");
            });
        }

        static void Decode()
        {
            string text = null, sender = null;
            // A fresh home configured with the recipient's address; the message Send mailed is
            // still in the shared folder.
            Ui ui = Flow.FirstRun(f => Flow.Mail(f, "bob@example.org"))
                .EnterPassword()
                .On<DecryptMsg>(f => Ui.Later(f, () =>
                {
                    Ui.Find<TextBox>(f, "inputTextBox").Text = Mailbox.Body(Mailbox.MessageTo("bob@example.org"));
                    Ui.Find<Button>(f, "decryptButton").PerformClick();
                    // Captured inside the dialog and checked after the menu call returns;
                    // UserInput holds the sender's address once the message decrypts.
                    text = Ui.Find<TextBox>(f, "outputTextBox").Text;
                    sender = f.UserInput;
                    Ui.Find<Button>(f, "replyButton").PerformClick();
                }))
                .On<SendMsg>(f => Ui.Click(f, "cancelButton"));
            ui.Start(main =>
            {
                Ui.Menu(main, "decodeSecuredMessageToolStripMenuItem");
                Assert.Equal("meet at noon", text);
                Assert.Equal("alice@example.org", sender);
            });
        }

        [Fact]
        public void AProblemReportReachesTheMailServer()
        {
            using (Mailbox mail = new Mailbox())
                Child.Run("MessagingTests.Report", Child.NewHome(), mail.Env);
        }

        static void Report()
        {
            // The report goes through the configured SMTP server to the support address, and that
            // message must carry the description.
            Ui ui = Flow.FirstRun(f => Flow.Mail(f, "alice@example.org"))
                .On<BugReport>(f => { Ui.Set(f, "descriptionTextBox", "the icon vanished"); Ui.Click(f, "sendButton"); })
                .OnMessage("Your report was sent.");
            ui.Start(main =>
            {
                Ui.Menu(main, "issuesToReportToolStripMenuItem");
                Assert.Contains("the icon vanished", Mailbox.Body(Mailbox.MessageTo("support@jalvatrollc.example")));
            });
        }

        [Fact]
        public void AFileTravelsSecurelyBetweenTwoInstallations()
        {
            using (Mailbox mail = new Mailbox())
            {
                // The first home asks to send a file and the second accepts; then the first sends
                // the file and the second decrypts it. SendFileUnsent reuses the first home with a
                // closed port, and ReceiveDamaged uses a third, fresh home.
                string alice = Child.NewHome(), bob = Child.NewHome();
                Child.Run("MessagingTests.Challenge", alice, mail.Env);
                Child.Run("MessagingTests.Respond", bob, mail.Env);
                Child.Run("MessagingTests.SendFile", alice, mail.Env);
                Child.Run("MessagingTests.ReceiveFile", bob, mail.Env);
                Child.Run("MessagingTests.SendFileUnsent", alice, mail.Env);
                Child.Run("MessagingTests.ReceiveDamaged", Child.NewHome());
                // The recipient's WatchFolder must end with exactly the bytes the sender put in
                // report.txt.
                Assert.Equal(Encoding.UTF8.GetBytes("quarterly numbers"),
                    File.ReadAllBytes(Path.Combine(bob, "My Vault", "My WatchFolder", "report.txt")));
            }
        }

        static void Arrives(Ui ui, string ending)
        {
            // Copies the oldest mailed attachment with that ending into this home's WatchFolder,
            // where the program picks it up, then waits, with a limit of 60, for the scripted
            // dialogs to be answered.
            Mailbox.SaveAttachment(ending, Flow.WatchFolder);
            Ui.WaitFor(() => ui.Answered, "the " + ending + " to be processed", 60);
        }

        static void Challenge()
        {
            // Put there before the program starts; SendFile later chooses its secured copy,
            // report_txt.cry, from the vault.
            Flow.Put("report.txt", "quarterly numbers");
            Ui ui = Flow.FirstRun(f => Flow.Mail(f, "alice@example.org"))
                .EnterPin()
                .On<ShowVault>(f => Ui.Click(f, "sendButton"))
                .On<KeyRing>(f => Flow.AddContact(f, "Bob", "", "bob@example.org"))
                .OnMessage("A request to accept a secure file was sent to")
                .On<ShowVault>(f => Ui.Click(f, "closeButton"))
                .OnMessage("This is a challenge issued from this device.");
            ui.Start(main =>
            {
                Ui.Menu(main, "secureItemsAtRiskToolStripMenuItem");
                Ui.Menu(main, "lockedToolStripMenuItem");
                // The program keeps its own copy of the challenge in ~work of the TripleDES vault.
                // Dropping that copy into the WatchFolder must be recognised as this device's own
                // challenge and removed.
                string own = Directory.GetFiles(Flow.Vault(true, "~work"), "*.cry0")[0];
                Assert.True(File.Exists(Mailbox.SaveAttachment(".cry0", Path.Combine(Flow.Home, "mail"))));
                File.Copy(own, Path.Combine(Flow.WatchFolder, Path.GetFileName(own)));
                Ui.WaitFor(() => ui.Answered, "the own challenge to be recognised");
                Ui.WaitFor(() => Directory.GetFiles(Flow.WatchFolder, "*.cry0").Length == 0, "the own challenge to be cancelled");
            });
        }

        static void Respond()
        {
            Ui ui = Flow.FirstRun(f => Flow.Mail(f, "bob@example.org"))
                .OnMessage("A set of credentials was detected")
                .OnMessage("A set of credentials was detected")
                .On<ChallengeResponse>(f => Ui.Click(f, "acceptButton"))
                .OnMessage("Response was successful.");
            ui.Start(main =>
            {
                // Sixteen zero bytes under a .cry0 name must be dropped from the WatchFolder, with
                // no copy kept in ~work, before the real challenge arrives.
                string damaged = Path.Combine(Flow.WatchFolder, "19990101000000.cry0");
                File.WriteAllBytes(damaged, new byte[16]);
                Ui.WaitFor(() => !File.Exists(damaged) && !File.Exists(Flow.Vault(true, "~work", "19990101000000.cry0")), "the damaged challenge to be dropped");
                Arrives(ui, ".cry0");
            });
        }

        static void SendFile()
        {
            Ui ui = Flow.Restart()
                .OnMessage("A response to your request to accept a file has been received.")
                .OnMessage("Next, you will choose the file to send to bob@example.org")
                .OnFile(Flow.Vault(false, "TEXTFILES", "report_txt.cry"))
                .OnMessage("The secured file has been sent.");
            ui.Start(main => Arrives(ui, ".cry2"));
        }

        static void SendFileUnsent()
        {
            // A port that was bound and then released has nothing listening, so the program's mail
            // delivery fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string port = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
            Ui ui = Flow.Restart()
                .OnMessage("A response to your request to accept a file has been received.")
                .OnMessage("Next, you will choose the file to send to bob@example.org")
                .OnFile(Flow.Vault(false, "TEXTFILES", "report_txt.cry"))
                .OnMessage("The secured file could not be sent.");
            ui.Start(main =>
            {
                // The registry keeps the port in the form that main's Encode produces, so the new
                // value is written through that method.
                Registry.CurrentUser.OpenSubKey(@"Software\IXVETRA3.0", true).SetValue("SMTPport", Ui.Call(main, "Encode", port));
                string response = Mailbox.SaveAttachment(".cry2", Path.Combine(Flow.Home, "mail"));
                // Removing the ~work copy from the response's first delivery makes the program
                // handle the same response again.
                File.Delete(Flow.Vault(true, "~work", Path.GetFileName(response)));    // left by its first delivery
                File.Copy(response, Path.Combine(Flow.WatchFolder, Path.GetFileName(response)));
                Ui.WaitFor(() => ui.Answered, "the .cry2 to be processed", 60);
            });
        }

        static void ArrivesDamaged(string name)
        {
            // Written in the home and then moved, so the file appears in the WatchFolder in one
            // step, already complete.
            File.WriteAllBytes(Path.Combine(Flow.Home, name), new byte[16]);
            File.Move(Path.Combine(Flow.Home, name), Path.Combine(Flow.WatchFolder, name));
        }

        static void ReceiveDamaged()
        {
            // The wrong password "x" must be refused before the right one is accepted.
            Ui ui = Flow.FirstRun()
                .EnterPassword("x")
                .OnMessage("Invalid authentication")
                .EnterPassword()
                .OnMessage("Your password has been verified.")
                .OnMessage("A secured file has been detected")
                .OnMessage("Could not process the file");
            ui.Start(main =>
            {
                ArrivesDamaged("refused.cry3");
                Ui.WaitFor(() => !File.Exists(Path.Combine(Flow.WatchFolder, "refused.cry3")), "the refused file to be shredded");
                // The at-risk timer must still be running after the refused file is shredded.
                Assert.True(((Timer)Ui.Get(main, "AtRiskTimer")).Enabled);

                ArrivesDamaged("damaged.cry3");
                Ui.WaitFor(() => ui.Answered, "the damaged file to be refused");
                // Opening with FileShare.None succeeds only when no handle is open on the file, so
                // the program must have released it. No decrypted "damaged" file may appear.
                using (File.Open(Path.Combine(Flow.WatchFolder, "damaged.cry3"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                Assert.False(File.Exists(Path.Combine(Flow.WatchFolder, "damaged")));
                Assert.False((bool)Ui.Get(main, "TripleDES"));
            });
        }

        static void ReceiveFile()
        {
            // "Yes" answers the acknowledgement prompt, and the SendMsg handler then mails the
            // acknowledgement to the sender.
            Ui ui = Flow.Restart()
                .EnterPassword()
                .OnMessage("Your password has been verified.")
                .OnMessage("A secured file has been detected")
                .OnMessage("has been unencrypted and placed in your Watch Folder")
                .OnMessage("Acknowledge receipt?", "Yes")
                .On<SendMsg>(f =>
                {
                    Ui.Set(f, "toTextBox", "alice@example.org");
                    Ui.Set(f, "messageTextBox", "report.txt received");
                    Ui.Click(f, "sendButton");
                });
            ui.Start(main =>
            {
                Arrives(ui, ".cry3");
                // The audit log naming the sender shows that the acknowledgement was sent.
                Ui.WaitFor(() => Audit().Contains("Recipient: alice@example.org"), "the acknowledgement");
            });
        }
    }
}
