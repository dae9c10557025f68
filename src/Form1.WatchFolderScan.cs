/*
 * Scans the watch folder for files, keeps the at-risk count and tray menu in step, and runs the
 * dialogs that lock, unlock and open vault files. ScanForVulnerableFiles clears MainWatchList and
 * hands each existing file to ProcessFile, taken from the watch folder root and from every nested
 * subfolder not excluded. It then sets FilesAtRisk to the checked watch-list entries plus all
 * favorites, and restores NotInScan to true. ShowtheWF, the vault menu handler and the secure-all
 * handler call that scan again after locking or unlocking, so the counts match the disk.
 * GetVaultFolder turns a file extension into a numeric vault id, creates the matching vault
 * subfolder and rewrites the shared vault path fields as it goes. A Shift+Alt+F12 handler toggles
 * the shared traces flag behind a password check.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Threading;
using System.Resources;
using System.Diagnostics;
using System.Security.Cryptography;

namespace IXVETRA
{
    public partial class Form1 : Form
    {
        // Main 'Scan' is here...
        private void ScanForVulnerableFiles()
        {
            if (traces)
                et.Trace("ScanForVulnerableFiles", "Starting scan...");

            // Set to true further down when the recursive listing finds no subfolders; root files
            // are still processed and the counts still updated, only the per-subfolder loop is
            // skipped.
            bool bypass_condition = false;
            // NotInScan stays false for the whole scan and goes back to true only at the end of
            // the normal path; each early return below leaves it false.
            NotInScan = false;

            // here instead of last file listing
            string[] allsubfolders = null;
            try
            {
                // This first listing only probes whether the watch folder can be read. Any failure
                // ends the scan before MainWatchList is touched, with a message box only when
                // debugflag is set. Its result matters only for the null check below, because the
                // recursive listing replaces it when the folder has content.
                allsubfolders = Directory.GetDirectories(defaultfolder.ToString(), "*.", SearchOption.TopDirectoryOnly);
                if (traces)
                    et.Trace(indent, "in root of WF", "loaded toplevel directories");
            }
            catch (ArgumentNullException x)
            {
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "ArgumentNullException checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Argument Null Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning here leaves the previous scan's MainWatchList entries, FilesAtRisk and
                // menu text in place.
                return;
            }
            catch (UnauthorizedAccessException x)
            {
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "UnauthorizedAccessException checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Unauthorized Access Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (NotSupportedException x)
            {
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "NotSupportedException checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Not Supported Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (PathTooLongException x)
            {
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "PathTooLongException checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Path too long Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (DirectoryNotFoundException x)
            {
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "DirectoryNotFoundException checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Directory Not Found Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (IOException x)
            {
                // PathTooLongException and DirectoryNotFoundException derive from IOException, and
                // IOException from Exception, so the most-specific-first order of these handlers
                // must be kept; C# rejects a catch clause placed after one that already covers its
                // type.
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "IOException checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() IO Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (Exception x)
            {
                if (traces)
                    et.Trace("ScanForVulnerableFiles", "Exception checking for ALLDirectories.");
                if (debugflag)
                    MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

        // are there any subfolders to search?
            if (allsubfolders != null)
            {
                // Only a watch folder that IsDirEmpty reports as holding something gets the
                // recursive listing; an empty one ends the scan with an error box in the else
                // branch.
                if (!IsDirEmpty(defaultfolder.ToString()))
                {
                    if (traces)
                        et.Trace(indent, "not working in an empty directory", "looking for subfolders next");

                    try
                    {
                        // The recursive listing holds every folder at any depth below the watch
                        // folder, not just the top level. The loop below therefore visits each
                        // nested folder once and reads only its direct files. One unreadable
                        // folder anywhere in the tree makes this call throw; every failure here
                        // shows a message box whatever debugflag says, and ends the scan.
                        allsubfolders = Directory.GetDirectories(defaultfolder.ToString(), "*", SearchOption.AllDirectories);
                        if (traces)
                            et.Trace(indent, "got a list of folders in the WF", "OK");
                    }
                    catch (ArgumentNullException x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "ArgumentNullException checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Argument Null Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (UnauthorizedAccessException x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "UnauthorizedAccessException checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Unauthorized Access Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (NotSupportedException x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "NotSupportedException checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Not Supported Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (PathTooLongException x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "PathTooLongException checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Path too long Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (DirectoryNotFoundException x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "DirectoryNotFoundException checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Directory Not Found Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (IOException x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "IOException checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() IO Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    catch (Exception x)
                    {
                        if (traces)
                            et.Trace("ScanForVulnerableFiles", "Exception checking for ALLDirectories.");
                        MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                else
                {
                    if (traces)
                        et.Trace(indent, "Empty subfolder detected", "");
                    // The scan stops here without clearing MainWatchList or recounting
                    // FilesAtRisk, so the tray menu keeps its earlier text.
                    MessageBox.Show(allsubfolders.ToString(), "Empty subfolder detected", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Searchoption.TopLevelOnly does not appear to be working...
            if (allsubfolders.Length == 0)
            {
                if (traces)
                    et.Trace(indent, "no subfolders found in watch dir, bypass condition is true", "");
                // allsubfolders cannot be null at this point, because each failed listing above
                // returns. With no subfolders the loop is skipped, but the progress form is still
                // shown and closed and the root files still reach ProcessFile.
                bypass_condition = true;
            }
            else
                if (traces)
                    et.Trace(indent, "got a list of subfolders in the WF", "bypass condition is false");

            // ok it's there or we just built it, time to cleanup the watchdir...
            if (MainWatchList.Items.Count > 0)
            {
                if (traces)
                    et.Trace(indent, "clearing out both lists", "OK");
                // Clearing before the ProcessFile calls keeps entries from an earlier scan out of
                // the list, so the checked count taken at the end reflects only this pass.
                MainWatchList.Items.Clear();
            }

            // Reads only the files directly in the watch folder root; each nested folder's files
            // are read in the loop below. Unlike the listings above, this call has no handler, so
            // a failure here propagates to the caller.
            string[] allfiles = Directory.GetFiles(defaultfolder.ToString());
            if (traces)
                et.Trace(indent, "got a list of files in the WF", "processing each of the files found in root of watch folder next...");

            foreach (string afile in allfiles)
            {
                // The existence check covers a file deleted or moved between the listing and this
                // point; such a name is only traced, with a message box under debugflag.
                if (File.Exists(afile))
                {
                    ProcessFile(afile);
                }
                else
                {
                    if (traces)
                        et.Trace(indent, "File nonexistent: ", afile.ToString());
                    if (debugflag)
                        MessageBox.Show(afile, "Not a valid file or directory.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }  // this processes all files in the root of watchfolder

            if (traces)
                et.Trace(indent, "Next, processing files found in subdirs of watch folder...", "");

            string[] subsubfile = null;
            // The progress form is shown before the subfolder loop and closed by Finish after it,
            // also when bypass_condition skips the loop.
            ProgressForm fp = new ProgressForm();
            fp.SetupAndShow(this, "Scanning Watch Folder...", true, false);
            // progress counts in percent, while ShowProgress receives it as a fraction of one,
            // divided by 100 at the call.
            double progress = 0, add;
            // Each processed subfolder advances the bar by an equal share: with 4 subfolders add
            // is 25.0, so the labels read 0%, 25%, 50% and 75% before each folder. Excluded
            // folders do not advance it, so the bar can end below 100%. With no subfolders the
            // division gives double infinity rather than an exception, and the value is not used
            // because the loop is bypassed.
            add = 100.0 / allsubfolders.Length;
            string startpath, endpath = null, fixpath = null;
            // startpath is the full watch folder path, used to shorten the folder label shown in
            // the progress form.
            startpath = defaultfolder.ToString();  // short name of watch folder

            // endpath picks the vault folder that matches the active cipher setting.
            if (TripleDES)
                endpath = defaultTripleDESVaultdir.ToString();
            else
                endpath = defaultvaultdir.ToString();

            if (!bypass_condition)
            {
                foreach (string subfolder in allsubfolders)
                {
                    if (traces)
                        et.Trace(indent, "ScanForVulnerableFiles is now processing WF subfolder", subfolder);
                    // A new GSNAP is created for each folder; GetShortNameAndPath returns a
                    // '|'-separated string whose fields are used below.
                    GSNAP gsnap = new GSNAP();

                    string myresult = gsnap.GetShortNameAndPath(subfolder, traces);
                    if (traces)
                        et.Trace(indent, myresult, "was returned from GSNAP");

                    string[] splitter = myresult.Split('|');
                    // Reading the second field needs at least one '|' in the returned string. A
                    // folder whose field text exactly equals a checked entry of
                    // ExcludedFoldersList is skipped, and the progress bar does not advance for
                    // it.
                    if (ExcludedFoldersList.CheckedItems.Contains(splitter[1]))
                    {
                        // excluded folder, skip it
                    }
                    else
                    {
                        // sln="drive:\dir1\dir2\dir3\file.ext" we want the "\file.ext" split like c#.NET 1.1 split but over 2 chars "\\"
                        string testpath = (myresult.Replace('|', Path.DirectorySeparatorChar));
                        if (traces)
                            et.Trace(indent, testpath, "is the path to test");
                        // Removing the watch folder path plus one separator leaves the path
                        // relative to the watch folder. With watch folder "C:\WF" (length 5) and
                        // test path "C:\WF\docs\old", six characters go and "docs\old" remains.
                        // This needs testpath to start with the watch folder path at the same
                        // length.
                        testpath = testpath.Remove(0, defaultfolder.Length + 1);

                        if (traces)
                            et.Trace(indent, testpath, "is the WF trimmed path ");
                        // y is the position of the first separator in the relative path.
                        // "docs\old" gives y = 4 and rootlevelfolder "docs", while "docs" alone
                        // gives y = -1 and keeps the whole string. A separator at index 0 also
                        // keeps the whole string, since the test is y > 0.
                        int y = testpath.IndexOf(Path.DirectorySeparatorChar);
                        string rootlevelfolder;

                        if (y > 0)
                            rootlevelfolder = testpath.Substring(0, y);
                        else
                            rootlevelfolder = testpath;
                        if (traces)
                            et.Trace(indent, rootlevelfolder, "is the rootlevelfolder result to check");

                        // Every nested path is reduced to its first segment, so checking a
                        // top-level folder in ExcludedFoldersList excludes its whole subtree. For
                        // example, "docs\old\2019" is skipped when "docs" is checked.
                        if (ExcludedFoldersList.CheckedItems.Contains(rootlevelfolder))
                        { } // simply fall thru the end 
                        else
                        {
                            // The pause runs on the calling thread for every scanned folder, so
                            // 200 folders add about ten seconds to a scan.
                            Thread.Sleep(50);  // let the UI catchup

                            // format subtotal text with progress bar
                            if (subfolder.Contains(startpath) && startpath.Length > 0)
                            {
                                // to simplify the progress subtotal, the string "..\\WF" will replace the fully qualified watch folder path...
                                fixpath = subfolder.Replace(startpath, "..\\WF");
                            }
                            // fixpath replaces the watch folder path with "..\WF", so "C:\WF\docs"
                            // shows as "..\WF\docs". A folder that does not contain startpath
                            // keeps the previous folder's label, or null for the first folder. The
                            // percentage is drawn before progress grows, so each folder shows the
                            // share finished before it.
                            fp.ShowProgress(progress / 100, fixpath, ((int)progress).ToString() + "% completed");
                            progress += add;

                            if (traces)
                                et.Trace(indent, "processing subfolder: ", subfolder.ToString());

                            // Reset for each folder so that, when GetFiles fails here, the
                            // previous folder's files are not processed a second time.
                            subsubfile = null;
                            try
                            {
                                // Only the direct files of this folder are read, since the
                                // recursive listing already supplies each nested folder. A failure
                                // here shows a message box and leaves subsubfile null, so the scan
                                // moves on to the next folder instead of returning.
                                subsubfile = Directory.GetFiles(subfolder.ToString());
                            }
                            catch (ArgumentNullException x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "ArgumentNullException checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Argument Null Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (UnauthorizedAccessException x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "UnauthorizedAccessException checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Unauthorized Access Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (NotSupportedException x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "NotSupportedException checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Not Supported Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (PathTooLongException x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "PathTooLongException checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Path too long Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (DirectoryNotFoundException x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "DirectoryNotFoundException checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Directory Not Found Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (IOException x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "IOException checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() IO Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            catch (Exception x)
                            {
                                if (traces)
                                    et.Trace("ScanForVulnerableFiles", "Exception checking for files in subfolder of watch dir.");
                                MessageBox.Show(x.Message.ToString(), "ScanForVulnerableFiles() Exception checking for files in subfolder of watch dir.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                            // A null array after a failed listing skips the folder; an empty array
                            // simply processes nothing.
                            if (subsubfile != null)
                            {
                                foreach (string afile in subsubfile)
                                {
                                    if (File.Exists(afile))
                                    {
                                        ProcessFile(afile);
                                    }
                                    else
                                    {
                                        if (traces)
                                            et.Trace(indent, "file does not exist: ", afile.ToString());

                                        // The message shows the folder being scanned, not the name
                                        // of the missing file.
                                        if (debugflag)
                                            MessageBox.Show(subfolder, "Not a valid file or directory.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }   // this processes all files in subdir of watchfolder
                            }
                        }
                    } // close out the exclusion folder check
                }   // this processes each subfolder
            }   // close the check for no subfolders...
            // Closes the progress form whether or not the loop ran; the counting below happens
            // after it is closed.
            fp.Finish();

            // cleanup...
            int checkedcount = MainWatchList.CheckedItems.Count;
            // The at-risk total adds the checked watch-list entries to every favorites entry,
            // checked or not: 3 checked watch-list files and 2 favorites give FilesAtRisk 5.
            int combtotalcount = checkedcount + FavoritesList.Items.Count;
            FilesAtRisk = combtotalcount;
            // Reached only when no early return happened during the scan.
            NotInScan = true;
            // Setting Sorted orders the items alphabetically after the scan added them in
            // processing order.
            MainWatchList.Sorted = true;

            // count the files and set the GUI appropriately
            if (FilesAtRisk > 0)
            {
                // The first context menu item carries the count text, with singular wording for
                // exactly one file. FilesAtRisk 1 gives "1 file at risk, click to lock it.", and 4
                // gives "4 files at risk, click to lock them."
                secureItemsAtRiskToolStripMenuItem.Enabled = true;

                if (FilesAtRisk == 1)
                    contextMenuStrip1.Items[0].Text = FilesAtRisk.ToString() + " file at risk, click to lock it.";
                else
                    contextMenuStrip1.Items[0].Text = FilesAtRisk.ToString() + " files at risk, click to lock them.";
            }
            else
            {
                // With nothing at risk the lock-all menu item is disabled, and the text reads "0
                // files are at risk."
                secureItemsAtRiskToolStripMenuItem.Enabled = false;
                contextMenuStrip1.Items[0].Text = FilesAtRisk.ToString() + " files are at risk.";
            }
        }   // close out main function
        // end of main scan method...
        void ShowtheWF(object sender, EventArgs e)
        {
            // Rescans first so the list handed to the dialog matches the watch folder as it is
            // now.
            ScanForVulnerableFiles();

            // clone the at risk items...
            ArrayList tempWatchList = new ArrayList(500);
            // maxcount is read once; nothing in the loop changes MainWatchList.
            int maxcount = MainWatchList.Items.Count;
            for (int icnt = 0; icnt < maxcount; icnt++)
            {
                // Entries with the same display text are dropped and the first one kept.
                // ArrayList.Contains is a linear search, so building the copy takes time quadratic
                // in the list length.
                if (tempWatchList.Contains(MainWatchList.Items[icnt].ToString()))
                {
                    // skip it...
                }
                else
                {
                    try
                    {
                        tempWatchList.Add(MainWatchList.Items[icnt].ToString());
                        if (traces)
                            et.Trace(indent, "MainWatchList_KeyDown, Added item to tempWatchList", MainWatchList.Items[icnt].ToString());
                    }
                    catch (NotSupportedException x)
                    {
                        if (traces)
                            et.Trace(indent, x.Message.ToString(), "NotSupportedException caught adding item to tempWatchList");
                    }
                }
            }

            // Shrinks the capacity from the initial 500, or whatever it grew to, down to the item
            // count before the list is handed on.
            tempWatchList.TrimToSize();
            // The dialog receives string copies of the entries, so choosing a file in it does not
            // change MainWatchList or its check state.
            ShowWF wf = new ShowWF(tempWatchList, this.traces, this.debugflag);
            DialogResult result = wf.ShowDialog();
            if (result == DialogResult.OK)
            {
                // at this point we SHOULD have a valid file to lock
                string tempfile = wf.FiletoLock;   // use file...
                // Only a non-empty FiletoLock leads to a lock; a cancelled dialog or an empty name
                // leaves the files and counts untouched.
                if (!string.IsNullOrEmpty(tempfile))
                {
                    LockAFile(tempfile);
                    // The second scan recounts FilesAtRisk and the menu text after the lock.
                    ScanForVulnerableFiles();
                }
            }
        } // end of showWF

        /// <summary>
        /// Opens the vault in a fixed order: reload settings, list the locked files, check the PIN
        /// and show the vault. For a chosen file it then checks the password, unlocks the file and
        /// opens it from the watch folder. Both PIN failure paths return before the vault dialog is
        /// shown, and a failed hint recovery returns before the final rescan.
        /// </summary>
        private void lockedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // re-read the registry, in case the locations of certain keys changed...
            LoadRegSettings();

            ArrayList vaultcontents = new ArrayList(500);
            // The vault contents are listed before the PIN prompt, so the listing runs even when
            // the PIN is then refused.
            vaultcontents = ScanForLockedFiles();

            PIN p = new PIN("A PIN is required to access the vault");
            DialogResult pindr = p.ShowDialog();
            if (pindr == DialogResult.OK)
            {
                string pc = p.PINcode;
                // The PIN is compared with PinCode by plain string equality; a cancelled prompt
                // and a wrong PIN give the same failure message.
                if (pc == PinCode)
                {
                    // this message block block is only used when traces is on...
                    if (traces)
                        MessageBox.Show("Your PIN code was accepted.", "Pin Validated OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // On this path only a correct PIN writes an audit entry; a refused PIN just
                    // shows the message and returns.
                    AuditFile.MakeAuditEntry("VAULT ACCESSED", "Correct PIN code was provided", "SUCCESSFULLY", traces);
                }
                else
                {
                    MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            else
            {
                MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // at this point we have a valid PIN
            if (pindr == DialogResult.OK)
            {
                AuditFile.MakeAuditEntry("lockedToolStripMenuItem_Click", "PIN provided successfully", "opening vault", traces);

                // filelist = files contained in vault
                ShowVault sv = new ShowVault(productkey, vaultcontents, this.traces, this.debugflag, this.TripleDES, emailSettings, SSLValue, DeviceID);
                // ShowVault is modal; its FiletoUnlock is read only after it closes.
                sv.ShowDialog();

                // at this point we SHOULD have a valid file to open
                string tempfile = sv.FiletoUnlock;   // use first file...
                // A null FiletoUnlock skips the whole unlock sequence but still reaches the
                // settings reload and rescan below; a name that no longer exists on disk is
                // skipped the same way.
                if (tempfile != null)
                {
                    // begin the open file sequence
                    if (File.Exists(tempfile))
                    {
                        PwdEntry pe = new PwdEntry("You must provide a password to unlock this file", traces);
                        DialogResult pedr = pe.ShowDialog();
                        if (pedr == DialogResult.OK)
                        {
                            // The typed password is compared with IXVETRAPassword by string
                            // equality. On a mismatch, a successful HintRecovery displays the
                            // stored password and lets the unlock go ahead. A failed one returns
                            // without unlocking, reloading settings or rescanning.
                            if (pe.Password != IXVETRAPassword.ToString())
                            {
                                MessageBox.Show("Invalid or incorrect password was provided.  We will try hint recovery next.", "Security Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                HintRecovery hr = new HintRecovery("Use Hints to try and recover your password", traces, debugflag);
                                DialogResult hrr = hr.ShowDialog();
                                if (hrr == DialogResult.OK)
                                {
                                    if (traces)
                                        et.Trace(indent, "password hints were used to allow recovery", "showing user password next...");
                                    MessageBox.Show(IXVETRAPassword.ToString(), "Here is your password.  Please remember it.");
                                }
                                else
                                {
                                    if (traces)
                                        et.Trace("\t ", "password not validated and hints failed...");
                                    MessageBox.Show("Unauthorized access attempt detected.", "INVALID PASSWORD PROVIDED");
                                    return;
                                }
                            }
                            // The audit entry is written before UnLockAFile runs, so it records
                            // the attempt whether or not the unlock succeeds.
                            AuditFile.MakeAuditEntry("lockedToolStripMenuItem_Click", "Password provided to open file", tempfile, traces);
                            UnLockAFile(tempfile);
                            // The unlocked file is looked for in the watch folder under the name
                            // held in the unencryptedfilename field, and it is launched only if a
                            // file of that name exists there.
                            string opendoc = Path.Combine(defaultfolder.ToString(), unencryptedfilename);
                            if (File.Exists(opendoc))
                            {
                                try
                                {
                                    // Process.Start hands the path to the shell, so the file opens
                                    // in its associated program. Only a Win32Exception, such as no
                                    // program being associated with the file type, is shown to the
                                    // user; the other failures are only traced.
                                    System.Diagnostics.Process.Start(opendoc);
                                }
                                catch (ObjectDisposedException x)
                                {
                                    if (traces)
                                        et.Trace(indent, "ShowVaultBtn_Click encoundered an ObjectDisposedException", x.Message.ToString());
                                }
                                catch (System.ComponentModel.Win32Exception x)
                                {
                                    if (traces)
                                        et.Trace(indent, "ShowVaultBtn_Click encoundered an Win32Exception", x.Message.ToString());
                                    MessageBox.Show(opendoc + "\n\n" + x.Message.ToString(), "The unlocked file could not be opened", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                catch (ArgumentException x)
                                {
                                    if (traces)
                                        et.Trace(indent, "ShowVaultBtn_Click encoundered an ArgumentException", x.Message.ToString());
                                }
                                catch (InvalidOperationException x)
                                {
                                    if (traces)
                                        et.Trace(indent, "ShowVaultBtn_Click encoundered an InvalidOperationException", x.Message.ToString());
                                }
                            }
                        }
                    }
                }
                // LoadRegSettings
                LoadRegSettings();
                // The final rescan picks up the unlocked file now sitting in the watch folder, and
                // Show brings the main form back.
                ScanForVulnerableFiles();
                Show();
            }
        }

        /// <summary>
        /// Shift+Alt+F12 toggles the traces flag for this session, but only after ValidatePassword
        /// accepts a fresh password entry. A refused password is written to the audit file with the
        /// current Windows user name, and traces keeps its value.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Shift) && (e.Alt) && (e.KeyCode == Keys.F12))
            {   // force user to enter the passwd again...
                bool passwordresult = ValidatePassword("You must enter the password to activate this feature.");
                if (!passwordresult)
                {
                    AuditFile.MakeAuditEntry("Activate Traces", "UNSUCCESSFUL", "Bad Password provided for message from: " + Environment.UserName.ToString(), traces);
                    MessageBox.Show("A valid password is required to gain access to this feature.", "Invalid Authentication", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                    if (traces == false)
                    {
                        traces = true;
                        MessageBox.Show("Traces have been activated.", "Traces ON", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        traces = false;
                        MessageBox.Show("Traces have been de-activated.", "Traces OFF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
            }
        }
        // Get right folder for file type entry - c:\Documents and Settings\<user_account>\MY DOCUMENTS
        // returns the id of the vault to use
        // called by LockAFile
        // defaultworkdir   // <app data path>\My Vault\~work
        // myidr = 0 then ask again for location...
        private int GetVaultFolder(string filename)
        {
            if (traces)
                et.Trace("GetVaultFolder - entry parm:", filename);

            // ckboxvals holds one character per checkbox. Positions 5, 8 and 9 are read below, and
            // a "1" there turns on routing to DATABASE, WEBFILES and SOURCE_SCRIPT. Each Substring
            // call needs the string to be long enough for its position, but runs only when the
            // extension test to its left is true.
            int lastdot = 0, searchstart = 0;
            string ckboxvals = ckbxstatus.ToString();   // ststus of ckbxes

            string wholefilename;

            // A null name gives vault id 0, the generic id, without touching the vault path
            // fields.
            if (filename != null)
                wholefilename = filename;
            else
                return 0;

            if (debugflag)
                MessageBox.Show(wholefilename, "is the name of the document to check in GetVaultFolder.");

            // A name without any dot goes straight to the final else and returns 0.
            if (wholefilename.Contains("."))
            {
                while (wholefilename.IndexOf(".", searchstart) != -1)
                {
                    // pickup a dot if one is there - legacy filenames may have no extension, throw out
                    lastdot = wholefilename.IndexOf(".", searchstart);         // start at 0
                    // The loop leaves lastdot at the last dot: for "notes.v2.txt" it finds 5, then
                    // 8, then no further dot, so the extension starts at index 8.
                    searchstart = lastdot + 1;     // set the starting position to one after the dot
                }
                // Substring(8, 4) on "notes.v2.txt" gives ".txt", which the upper-casing below
                // turns into ".TXT".
                string trimfilename = wholefilename.Substring(lastdot, wholefilename.Length - lastdot);  // ".txt" 
                // All comparisons below use upper-case literals, and the list strings are searched
                // for this upper-case form, so they must hold their extensions in upper case to
                // match.
                string extension = trimfilename.ToUpper();   // make sure we do a fair compare!!!
                // As a side effect these lines rewrite the shared defaultvaultdir, defaultworkdir
                // and defaultfavdir fields under root for the active cipher. For example,
                // defaultworkdir becomes root\My Vault\AESVault\~work when TripleDES is off, and
                // any later reader of those fields sees these values.
                if (TripleDES)
                {
                    defaultvaultdir = Path.Combine(root, "My Vault", "TripleDESVault");
                    defaultworkdir = Path.Combine(root, "My Vault", "TripleDESVault", "~work");
                    defaultfavdir = Path.Combine(root, "My Vault", "TripleDESVault", "fav");
                }
                else
                {
                    defaultvaultdir = Path.Combine(root, "My Vault", "AESVault");
                    defaultworkdir = Path.Combine(root, "My Vault", "AESVault", "~work");
                    defaultfavdir = Path.Combine(root, "My Vault", "AESVault", "fav");
                }

                // see if the user wants a custom vault named for the file extenstion...
                string customdir;
                // The checkbox-driven tests come first, so a flagged ".DB", ".PL" or source
                // extension is routed by them before any list string is consulted.
                // Directory.CreateDirectory also succeeds on an existing folder, so each branch
                // returns the same id whether or not the folder was already there.
                if ((extension == ".DB") && (ckboxvals.Substring(5, 1) == "1"))
                {
                    // A ".DB" file with flag 5 set goes to DATABASE with id 6, the same id the
                    // database list gives further down.
                    customdir = Path.Combine(defaultvaultdir.ToString(), "DATABASE");

                    if (Directory.Exists(customdir))
                        return 6;
                    else
                    {
                        Directory.CreateDirectory(customdir);
                        return 6;
                    }
                }
                else
                    if ((extension == ".PL") && (ckboxvals.Substring(8, 1) == "1"))
                    {
                        // A ".PL" file with flag 8 set goes to WEBFILES with id 7, matching the
                        // web file list id.
                        customdir = Path.Combine(defaultvaultdir.ToString(), "WEBFILES");

                        if (Directory.Exists(customdir))
                            return 7;
                        else
                        {
                            Directory.CreateDirectory(customdir);
                            return 7;
                        }
                    }
                    else
                        if ((extension == ".O") || (extension == ".A") || (extension == ".1") ||
                            ((extension == ".C") && (ckboxvals.Substring(9, 1) == "1")) || ((extension == ".D") && (ckboxvals.Substring(9, 1) == "1")) ||
                            ((extension == ".E") && (ckboxvals.Substring(9, 1) == "1")) || ((extension == ".F") && (ckboxvals.Substring(9, 1) == "1")) ||
                            ((extension == ".H") && (ckboxvals.Substring(9, 1) == "1")) || ((extension == ".L") && (ckboxvals.Substring(9, 1) == "1")) ||
                            ((extension == ".M") && (ckboxvals.Substring(9, 1) == "1")) || ((extension == ".S") && (ckboxvals.Substring(9, 1) == "1")) ||
                            ((extension == ".Y") && (ckboxvals.Substring(9, 1) == "1")) || ((extension == ".JS") && (ckboxvals.Substring(9, 1) == "1")) ||
                            ((extension == ".PP") && (ckboxvals.Substring(9, 1) == "1")) || ((extension == ".ASP") && (ckboxvals.Substring(9, 1) == "1")) ||
                            ((extension == ".CS") && (ckboxvals.Substring(9, 1) == "1")))
                        {
                            // ".O", ".A" and ".1" go to SOURCE_SCRIPT with id 10 whatever the
                            // checkboxes say; the other listed extensions need flag 9. An
                            // extension whose flag is off falls through to the list checks below.
                            customdir = Path.Combine(defaultvaultdir.ToString(), "SOURCE_SCRIPT");

                            if (Directory.Exists(customdir))
                                return 10;
                            else
                            {
                                Directory.CreateDirectory(customdir);
                                return 10;
                            }
                        }
                        else
                        {
                            // id return code is the value of file type 0 = unknown, generic
                            int filetypeID = 0;
                            // The user's own extension list is tried before every built-in list,
                            // so an extension found there gets id 11, USERCUSTOM.
                            string userchecklist = UserCustomString.ToString();
                            // destination stays null when no list matches, which the try block
                            // below turns into id 0.
                            string destination = null;
                            // try the user custom first...
                            if (userchecklist.Contains(extension))
                            {
                                destination = Path.Combine(defaultvaultdir.ToString(), "USERCUSTOM");
                                if (Directory.Exists(destination))
                                    return 11;
                                else
                                {
                                    Directory.CreateDirectory(destination);
                                    return 11;
                                }
                            }
                            else
                                if (worddocfilestring.Contains(extension))
                                {
                                    // string.Contains is a substring test, so an extension also
                                    // matches a longer one in a list: ".DOC" is found in a string
                                    // holding ".DOCX". For ids 1 to 10 an existing folder returns
                                    // at once. A missing folder only records destination and
                                    // filetypeID and leaves the chain, and the try block below
                                    // creates it and returns the same id.
                                    filetypeID = 1;   // decode return value
                                    destination = Path.Combine(defaultvaultdir.ToString(), "WORDDOCS");
                                    if (Directory.Exists(destination))
                                        return filetypeID;   // simply return the vault id, 1
                                }
                                else
                                    if ((spreadsheetstring.Contains(extension)) && (extension != ".CS"))
                                    {
                                        // The ".CS" exclusion keeps C# sources out of the
                                        // spreadsheet id when the spreadsheet list text contains
                                        // ".CS", for example inside a longer extension; such a
                                        // file falls on to the later lists.
                                        filetypeID = 2;
                                        destination = Path.Combine(defaultvaultdir.ToString(), "SPREADSHEET");
                                        if (Directory.Exists(destination))
                                            return filetypeID;   // simply return the vault id, 2
                                    }
                                    else
                                        if (presentationstring.Contains(extension))
                                        {
                                            filetypeID = 3;
                                            destination = Path.Combine(defaultvaultdir.ToString(), "PRESENTATION");
                                            if (Directory.Exists(destination))
                                                return filetypeID;   // simply return the vault id, 3
                                        }
                                        else
                                            if (textfilestring.Contains(extension))
                                            {
                                                filetypeID = 4;
                                                destination = Path.Combine(defaultvaultdir.ToString(), "TEXTFILES");
                                                if (Directory.Exists(destination))
                                                    return filetypeID;   // simply return the vault id, 4
                                            }
                                            else
                                                if (mediafilestring.Contains(extension))
                                                {
                                                    filetypeID = 5;
                                                    destination = Path.Combine(defaultvaultdir.ToString(), "MEDIA");
                                                    if (Directory.Exists(destination))
                                                        return filetypeID;   // simply return the vault id, 5
                                                }
                                                else
                                                    if (databasefilestring.Contains(extension))
                                                    {
                                                        filetypeID = 6;
                                                        destination = Path.Combine(defaultvaultdir.ToString(), "DATABASE");
                                                        if (Directory.Exists(destination))
                                                            return filetypeID;   // simply return the vault id, 6
                                                    }
                                                    else
                                                        if (webpagefilestring.Contains(extension))
                                                        {
                                                            filetypeID = 7;
                                                            destination = Path.Combine(defaultvaultdir.ToString(), "WEBFILES");
                                                            if (Directory.Exists(destination))
                                                                return filetypeID;   // simply return the vault id, 7
                                                        }
                                                        else
                                                            if (cadfilestring.Contains(extension))
                                                            {
                                                                filetypeID = 8;
                                                                destination = Path.Combine(defaultvaultdir.ToString(), "CADDOCS");
                                                                if (Directory.Exists(destination))
                                                                    return filetypeID;   // simply return the vault id, 8
                                                            }
                                                            else
                                                                if (archivefilestring.Contains(extension))
                                                                {
                                                                    filetypeID = 9;
                                                                    destination = Path.Combine(defaultvaultdir.ToString(), "ARCHIVE");
                                                                    if (Directory.Exists(destination))
                                                                        return filetypeID;   // simply return the vault id, 9
                                                                }
                                                                else
                                                                    if (sourceandscriptstring.Contains(extension))
                                                                    {
                                                                        filetypeID = 10;
                                                                        destination = Path.Combine(defaultvaultdir.ToString(), "SOURCE_SCRIPT");
                                                                        if (Directory.Exists(destination))
                                                                            return filetypeID;   // simply return the vault id, 10
                                                                    }
                                                                    else {   // default value, not dir exists
                                                                        // No list matched, so destination is still null and
                                                                        // the try block returns 0.
                                                                        if (traces)
                                                                            et.Trace("GetVaultFolder", "No extension match found");
                                                                    }
                            try
                            {
                                // An empty destination means no match, and the file gets vault id
                                // 0, the generic case.
                                if (string.IsNullOrEmpty(destination))
                                    return 0;
                                else
                                {
                                    // Runs only for list matches whose folder did not exist yet;
                                    // the folder is created under the vault directory chosen above
                                    // for the active cipher.
                                    Directory.CreateDirectory(destination);   // create the destination directory, it did not pre-exist
                                    if (traces)
                                        et.Trace("GetVaultFolder created: ", destination);
                                    return filetypeID;   // simply return the vault id
                                }
                            }
                            catch (ArgumentNullException x)
                            {
                                // Any failure to create the folder is shown to the user and
                                // reported as id 0, the same value an unmatched extension gets.
                                if (traces)
                                    et.Trace("GetVaultFolder", "ArgumentNullException creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() Argument Null Exception creating a directory in vault.");
                                return 0;
                            }
                            catch (UnauthorizedAccessException x)
                            {
                                if (traces)
                                    et.Trace("GetVaultFolder", "UnauthorizedAccessException creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() Unauthorized Access Exception creating a directory in vault.");
                                return 0;
                            }
                            catch (NotSupportedException x)
                            {
                                if (traces)
                                    et.Trace("GetVaultFolder", "NotSupportedException creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() Not Supported Exception creating a directory in vault.");
                                return 0;
                            }
                            catch (PathTooLongException x)
                            {
                                if (traces)
                                    et.Trace("GetVaultFolder", "PathTooLongException creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() Path too long Exception creating a directory in vault.");
                                return 0;
                            }
                            catch (DirectoryNotFoundException x)
                            {
                                if (traces)
                                    et.Trace("GetVaultFolder", "DirectoryNotFoundException creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() Directory Not Found Exception creating a directory in vault.");
                                return 0;
                            }
                            catch (IOException x)
                            {
                                if (traces)
                                    et.Trace("GetVaultFolder", "IOException creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() IO Exception creating a directory in vault.");
                                return 0;
                            }
                            catch (Exception x)
                            {
                                if (traces)
                                    et.Trace("GetVaultFolder", "Exception creating a directory in vault.");
                                MessageBox.Show(x.Message.ToString(), "GetVaultFolder() Exception creating a directory in vault.");
                                return 0;
                            }
                        }
            }
            else
            {
                // Without a dot there is no extension to route by, so 0 is returned.
                if (traces)
                    et.Trace("GetVaultFolder", "no file extension detected, returning empty");
                return 0;
            }
        }  // close out GetVaultFolder

        private void Form1_MouseEnter(object sender, EventArgs e)
        {
            // Gives the form focus as soon as the pointer enters it.
            Focus();
        }  // for tooltip display and global renew of watchdir

        private void secureItemsAtRiskToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (traces)
                et.Trace("secureItemsAtRiskToolStripMenuItem_Click", "module entry - lock all files in WL");

            int maxcount = MainWatchList.Items.Count;
            // The array is indexed like the list, so an unchecked item leaves a null at its
            // position. With five items of which the second and fourth are checked, LockAllFiles
            // receives null, item 2, null, item 4, null.
            string[] checked_files = new string[maxcount];
            for (int icnt = 0; icnt < maxcount; icnt++)
            {
                if (MainWatchList.GetItemChecked(icnt))
                    checked_files[icnt] = MainWatchList.Items[icnt].ToString();
                maxcount = MainWatchList.Items.Count;
            }

            if (traces)
                et.Trace(indent, "secureItemsAtRiskToolStripMenuItem_Click", "calling LockAllFiles next...");
            LockAllFiles(checked_files);

            // Rescans after locking so that the watch list, FilesAtRisk and the menu text reflect
            // the state after the lock.
            ScanForVulnerableFiles();
        }
    }
}
