/*
 * Drives the app's main window through whole vault scenarios: counting watched files at risk,
 * locking them into encrypted .cry files in per-type folders, unlocking them back with a PIN and
 * password, and refusing access after a wrong PIN. Each [Fact] passes the name of a static
 * scenario method and a fresh home from Child.NewHome to Child.Run. A scenario seeds files with
 * Flow.Put and builds a Ui from Flow.FirstRun. Its chained OnMessage, EnterPin, On<T> and
 * EnterPassword steps answer the dialogs, listed in the order the actions raise them. Start then
 * acts on the main window, and the test checks the files on disk.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>The WatchFolder scan, locking into the vault and unlocking out of it.</summary>
    public class VaultTests
    {
        /// <summary>
        /// Seeds three files: two of watched types, one of them in a subfolder, and photo.xyz,
        /// whose type is not watched, so a scan counts two of these three.
        /// </summary>
        static void PutDocuments()
        {
            Flow.Put("report.txt", "quarterly numbers");
            Flow.Put(Path.Combine("sub", "letter.doc"), "dear sir");
            Flow.Put("photo.xyz", "not a watched type");
        }

        [Fact]
        public void ScanCountsWatchedFilesInTheWatchFolderAndItsSubfolders()
        {
            Child.Run("VaultTests.Scan", Child.NewHome());
        }

        static void Scan()
        {
            PutDocuments();
            Flow.Put(Path.Combine("v1.0", "plan.txt"), "in a folder with a dot");
            Flow.Put("notes.q", "a custom type");
            // Count trace: report.txt, sub/letter.doc, v1.0/plan.txt and notes.q make 4. photo.xyz
            // is skipped, and the dot in the folder name does not hide plan.txt. The custom type
            // entered as ".Q" matches notes.q regardless of case. Deleting report.txt drops the
            // count to 3, so it is taken afresh each time the menu opens.
            Flow.FirstRun(f => Ui.Set(f, "customStringsTextBox", ".Q")).Start(main =>
            {
                Assert.Equal("4 files at risk, click to lock them.", Flow.OpenMenu(main));
                File.Delete(Path.Combine(Flow.WatchFolder, "report.txt"));
                Assert.Equal("3 files at risk, click to lock them.", Flow.OpenMenu(main));
            });
        }

        [Fact]
        public void AesLocksEachFileIntoItsTypeFolderAndUnlocksItBackAfterHintRecovery()
        {
            Child.Run("VaultTests.AesLockAndUnlock", Child.NewHome());
        }

        static void AesLockAndUnlock()
        {
            PutDocuments();
            // The underscore already in this name checks that the name survives the round trip to
            // my_notes_txt.cry and back.
            Flow.Put("my_notes.txt", "an underscore");
            // The script answers these in turn: the failed first lock, and the PIN with the pick
            // of my_notes_txt.cry. Then come a wrong password, the hint recovery that reveals the
            // password and the open that fails after unlocking. Last is a PIN with the vault
            // closed on report_txt.cry without unlocking.
            Ui ui = Flow.FirstRun()
                .OnMessage("Encryption has failed!")
                .EnterPin()
                .On<ShowVault>(f => Flow.Choose(f, "vaultListBox", "my_notes_txt.cry", "unlockButton"))
                .EnterPassword("Wrong1234")
                .OnMessage("Invalid or incorrect password")
                .On<HintRecovery>(f => { Ui.Set(f, "answer1TextBox", Flow.HintAnswer); Ui.Click(f, "okButton"); })
                .OnMessage("Here is your password")
                .OnMessage("The unlocked file could not be opened")
                .EnterPin()
                .On<ShowVault>(f => Flow.Choose(f, "vaultListBox", "report_txt.cry", "closeButton"));
            ui.Start(main =>
            {
                // Holding report.txt with FileShare.None makes this first lock raise the failure
                // message; the asserts below check that nothing was moved and no .cry file was
                // made.
                using (File.Open(Path.Combine(Flow.WatchFolder, "report.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                    Ui.Menu(main, "secureItemsAtRiskToolStripMenuItem");     // held open elsewhere: it cannot be read
                Assert.Equal("quarterly numbers", File.ReadAllText(Path.Combine(Flow.WatchFolder, "report.txt")));
                Assert.False(File.Exists(Flow.Vault(false, "TEXTFILES", "report_txt.cry")));
                // The second lock succeeds. Each file goes to the folder for its type, named with
                // its dot turned to an underscore plus .cry. The originals are removed and the
                // stored text differs from the plain text.
                Ui.Menu(main, "secureItemsAtRiskToolStripMenuItem");
                Assert.True(File.Exists(Flow.Vault(false, "TEXTFILES", "report_txt.cry")));
                Assert.True(File.Exists(Flow.Vault(false, "WORDDOCS", "letter_doc.cry")));
                Assert.False(File.Exists(Path.Combine(Flow.WatchFolder, "report.txt")));
                Assert.False(File.Exists(Path.Combine(Flow.WatchFolder, "sub", "letter.doc")));
                Assert.NotEqual("quarterly numbers", File.ReadAllText(Flow.Vault(false, "TEXTFILES", "report_txt.cry")));

                // Unlocking my_notes_txt.cry restores my_notes.txt in the watch folder, even
                // though the scripted open afterwards fails.
                Ui.Menu(main, "lockedToolStripMenuItem");
                Assert.Equal("an underscore", File.ReadAllText(Path.Combine(Flow.WatchFolder, "my_notes.txt")));

                // With the watch folder removed, the vault is still opened and closed; nothing is
                // asserted, so the step only has to finish without an exception.
                Directory.Delete(Flow.WatchFolder, true);
                Ui.Menu(main, "lockedToolStripMenuItem");
            });
        }

        [Fact]
        public void TripleDesLocksAndUnlocksIntoTheTypeFolderOfTheWatchFolder()
        {
            Child.Run("VaultTests.TripleDesLockAndUnlock", Child.NewHome());
        }

        static void TripleDesLockAndUnlock()
        {
            PutDocuments();
            // With tripleDesRadioButton and cvdsCheckBox set, the asserts below expect the locked
            // files under Flow.Vault(true, ...) and no TEXTFILES folder under Flow.Vault(false,
            // ...).
            Ui ui = Flow.FirstRun(f => { Ui.Check(f, "tripleDesRadioButton", true); Ui.Check(f, "cvdsCheckBox", true); })
                .EnterPin()
                .On<ShowVault>(f => Flow.Choose(f, "vaultListBox", "report_txt.cry", "unlockButton"))
                .EnterPassword()
                .EnterPin()
                .On<ShowVault>(f => Flow.Choose(f, "vaultListBox", "letter_doc.cry", "unlockButton"))
                .EnterPassword();
            ui.Start(main =>
            {
                Ui.Menu(main, "secureItemsAtRiskToolStripMenuItem");
                Assert.True(File.Exists(Flow.Vault(true, "TEXTFILES", "report_txt.cry")));
                Assert.True(File.Exists(Flow.Vault(true, "WORDDOCS", "letter_doc.cry")));
                Assert.False(Directory.Exists(Flow.Vault(false, "TEXTFILES")));

                // XOR with 0x55 flips bits in the last byte of report_txt.cry. Unlocking it must
                // then produce no report.txt and leave no file behind in ~work.
                string damaged = Flow.Vault(true, "TEXTFILES", "report_txt.cry");
                byte[] bytes = File.ReadAllBytes(damaged);
                bytes[bytes.Length - 1] ^= 0x55;
                File.WriteAllBytes(damaged, bytes);
                Ui.Menu(main, "lockedToolStripMenuItem");
                Assert.False(File.Exists(Path.Combine(Flow.WatchFolder, "TEXTFILES", "report.txt")));
                Assert.Empty(Directory.GetFiles(Flow.Vault(true, "~work")));

                // The undamaged letter_doc.cry still unlocks, into the WORDDOCS folder inside the
                // watch folder rather than back into sub.
                Ui.Menu(main, "lockedToolStripMenuItem");
                Assert.Equal("dear sir", File.ReadAllText(Path.Combine(Flow.WatchFolder, "WORDDOCS", "letter.doc")));
            });
        }

        [Fact]
        public void AWrongPinWithFailedHintsDeniesTheVault()
        {
            Child.Run("VaultTests.WrongPin", Child.NewHome());
        }

        static void WrongPin()
        {
            // PIN 1111 is refused and the hint answer Fido does not match. That ends in the
            // unauthorized-access message, and no vault list is scripted.
            Ui ui = Flow.FirstRun()
                .EnterPin("1111")
                .OnMessage("Your PIN code was not accepted.")
                .On<HintRecovery>(f => { Ui.Set(f, "answer1TextBox", "Fido"); Ui.Click(f, "okButton"); })
                .OnMessage("The answers do not match")
                .OnMessage("Unauthorized access attempt detected.");
            ui.Start(main => Ui.Menu(main, "lockedToolStripMenuItem"));
        }

        [Fact]
        public void DoubleClickListsTheFilesAtRiskAndLocksTheChosenOne()
        {
            Child.Run("VaultTests.DoubleClick", Child.NewHome());
        }

        static void DoubleClick()
        {
            PutDocuments();
            // Only letter.doc is picked from the list of files at risk, so it alone is locked and
            // report.txt stays in the watch folder.
            Ui ui = Flow.FirstRun()
                .On<ShowWF>(f => Flow.Choose(f, "filesListBox", "letter.doc", "okButton"));
            ui.Start(main =>
            {
                Ui.Call(main, "OnDoubleClick", EventArgs.Empty);
                Assert.True(File.Exists(Flow.Vault(false, "WORDDOCS", "letter_doc.cry")));
                Assert.True(File.Exists(Path.Combine(Flow.WatchFolder, "report.txt")));
            });
        }

        [Fact]
        public void AFileDroppedOnTheIconIsCopiedInAndLocked()
        {
            Child.Run("VaultTests.Drop", Child.NewHome());
        }

        static void Drop()
        {
            string outside = Path.Combine(Flow.Home, "plan.txt");
            File.WriteAllText(outside, "the plan");
            string locked = Path.Combine(Flow.Home, "old_txt.cry");
            File.WriteAllText(locked, "locked before");
            Ui ui = Flow.FirstRun().OnMessage("Do you want to secure this document now?", "Yes")
                .OnMessage("Could not move file from source location");
            ui.Start(main =>
            {
                // A drag carrying only text is refused with DragDropEffects.None, while one
                // carrying file paths is accepted as Copy.
                DataObject text = new DataObject(DataFormats.Text, "just text");
                DragEventArgs enter = new DragEventArgs(text, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                Ui.Call(main, "OnDragEnter", enter);
                Assert.Equal(DragDropEffects.None, enter.Effect);

                // old_txt.cry already has a namesake in the vault. The script expects the
                // could-not-move message, and the vault copy must keep its text. plan.txt, from
                // outside the watch folder, is confirmed with Yes, locked into TEXTFILES and
                // removed from its source.
                File.WriteAllText(Flow.Vault(false, "old_txt.cry"), "already in the vault");
                DataObject files = new DataObject(DataFormats.FileDrop, new string[] { locked, outside });
                enter = new DragEventArgs(files, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
                Ui.Call(main, "OnDragEnter", enter);
                Assert.Equal(DragDropEffects.Copy, enter.Effect);
                Ui.Call(main, "OnDragDrop", new DragEventArgs(files, 0, 0, 0, DragDropEffects.All, DragDropEffects.Copy));
                Assert.True(File.Exists(Flow.Vault(false, "TEXTFILES", "plan_txt.cry")));
                Assert.False(File.Exists(outside));
                Assert.Equal("already in the vault", File.ReadAllText(Flow.Vault(false, "old_txt.cry")));
            });
        }

        [Fact]
        public void AFileCreatedInTheWatchFolderIsScannedAtOnce()
        {
            Child.Run("VaultTests.Created", Child.NewHome());
        }

        static void Created()
        {
            // FilesAtRisk is polled with Ui.WaitFor because the rescan follows the file change
            // itself, not a menu action. It goes 0, then 1, then 0 as the file arrives and is
            // deleted.
            Flow.FirstRun().Start(main =>
            {
                Assert.Equal(0, Ui.Get(main, "FilesAtRisk"));
                File.WriteAllText(Path.Combine(Flow.Home, "new.txt"), "fresh");    // saved, then moved in: Mono reports a write's change before its creation
                File.Move(Path.Combine(Flow.Home, "new.txt"), Path.Combine(Flow.WatchFolder, "new.txt"));
                Ui.WaitFor(() => (int)Ui.Get(main, "FilesAtRisk") == 1, "the scan after the file was created");
                File.Delete(Path.Combine(Flow.WatchFolder, "new.txt"));
                Ui.WaitFor(() => (int)Ui.Get(main, "FilesAtRisk") == 0, "the scan after the file was deleted");
            });
        }
    }
}
