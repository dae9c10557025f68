/*
 * Handles the main form's vault actions. Files dropped on the form are routed by the end of their
 * path into the vault folder, the default folder or a lock step. The settings and show-vault
 * handlers gate access behind PinCode, with a hint-recovery fallback. ScanForLockedFiles rebuilds
 * the vault path fields from TripleDES, passes each vault file to ProcessFile and returns the
 * sorted list that ShowVaultBtn_Click hands to ShowVault, whose chosen file is password-checked,
 * unlocked and opened. The handlers share form fields such as the vault path strings, PinCode,
 * IXVETRAPassword, TripleDES and traces, and several end with LoadRegSettings or
 * ScanForVulnerableFiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IXVETRA
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs once per drop with every dropped path. A Yes answer, or no prompt at all, processes
        /// each path in turn; No and Cancel only report and return. Each path is first checked
        /// against challenge files in the TripleDES work folder, then routed by its extension.
        /// ScanForVulnerableFiles runs once after all paths are handled.
        /// </summary>
        private void Form1_DragDrop(object sender, DragEventArgs e)
        {
            if (traces) et.Trace("Form1_DragDrop", "document dropped in our laps!");
            
            DialogResult dropresponse;

            // With PromptOnDrop off, every drop counts as Yes and no dialog appears, so files are
            // moved or locked without confirmation.
            if (PromptOnDrop)
                dropresponse = MessageBox.Show("Do you want to secure this document now?", "Document detected", MessageBoxButtons.YesNoCancel,
                                                  MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            else
                dropresponse = DialogResult.Yes;
            
            if (dropresponse == DialogResult.Yes)
            {
                // EXTERNAL
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // FileDrop data is an array of full paths, so a drop of three files gives
                    // three loop passes. A move failure on one path is shown in a message box and
                    // the loop goes on to the next path.
                    string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    foreach (string currentfilepath in paths)
                    {
                        if (traces) et.Trace("ProcessFile entry with:", currentfilepath);

                        // Get the GS8.3 file name and path to value properly as GSNAP does
                        GSNAP gsnap = new GSNAP();
                        string[] subs = new string[2];
                        // GetShortNameAndPath returns one string holding two parts joined by '|'.
                        // After the split, subs[0] is kept as the short name and subs[1] as the
                        // long file name, which every later path and move uses.
                        string gsnapvalues = gsnap.GetShortNameAndPath(currentfilepath, traces);
                        subs = gsnapvalues.Split('|');
                        // If a file with the same long name already sits in the TripleDES work
                        // folder, the drop is treated as a challenge this device issued itself.
                        string issuedchallengepath = Path.Combine(defaultTripleDESworkdir, subs[1]);

                        // Don't process CRY0 challenges originating in WATCHFOLDER and dropped here
                        if (File.Exists(issuedchallengepath))
                        {
                            MessageBox.Show("This is a challenge issued from this device.  Processing will not continue and challenge will be cancelled.",
                                            "Problem encountered", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            // delete the challenge without processing, wipe the response and challenge
                            try
                            {
                                // Only the copy in the work folder is deleted; the dropped file
                                // stays where it was. The continue below skips the extension
                                // routing for this path whether or not the delete succeeded.
                                File.Delete(issuedchallengepath);
                                if (traces) et.Trace("Form1_DragDrop .CRY0 file deleted: ", issuedchallengepath);
                            }
                            catch (Exception erm)
                            {
                                // Delete failures are shown and traced only when traces is set, so
                                // in normal runs they pass without notice.
                                if (traces)
                                    MessageBox.Show("This challenge could not be deleted.", "Problem encountered",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                if (traces)
                                    et.Trace("ERROR: FAILURE DELETING .CRY0 issued from this device", erm.Message.ToString());
                            }
                            continue;
                        }

                        string shortname = subs[0];
                        string longname = subs[1];
                        // Showing the dropped path is a diagnostic that appears only when traces
                        // is set.
                        if (traces)
                            MessageBox.Show("The file name dropped into the vault is: " + currentfilepath,
                                            "A file was dropped into the vault", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                        // Break it up by the file extension
                        string theext;
                        int extpos;

                        // lock it - may not be locked yet (regular/legacy file support)
                        if (!longname.Contains("."))
                        {
                            // A long name with no dot has no extension to route by. The file is
                            // locked where it lies and audited, and the switch below is skipped
                            // for it.
                            LockAFile(currentfilepath);
                            AuditFile.MakeAuditEntry("Form1_DRAGDROP", " FILE SECURED", currentfilepath, traces);
                            continue;
                        }
                            // The switch key is the last four characters of the full path, which
                            // includes the dot when the extension has three letters. For example,
                            // "C:\docs\a.cry" gives ".cry", "C:\docs\a.cry0" gives "cry0", and
                            // "C:\docs\a.docx" gives "docx", which falls to default.
                            extpos = currentfilepath.Length - 4;
                            theext = currentfilepath.Substring(extpos, 4);

                            switch (theext)
                            {
                                // .cry files are moved, not copied, into the vault folder under
                                // their long name. If a file with that name already exists there,
                                // File.Move throws and the message is shown.
                                case ".cry":
                                    try
                                    {
                                        File.Move(currentfilepath, Path.Combine(defaultvaultdir.ToString(), longname));
                                        if (traces) et.Trace("Form1_DragDrop", "An encrypted document was moved into Vault");
                                    }
                                    catch (Exception erm)
                                    {
                                        MessageBox.Show(erm.Message.ToString(), "Could not move file from source location");
                                    }
                                    break;

                                // Challenge files go to the default folder, which the trace calls
                                // WF, under their long name.
                                case "cry0":
                                    try
                                    {
                                        File.Move(currentfilepath, Path.Combine(defaultfolder.ToString(), longname));
                                        if (traces) et.Trace("Form1_DragDrop", "A challenge to authenticate was moved into WF");
                                    }
                                    catch (Exception erm)
                                    {
                                        MessageBox.Show(erm.Message.ToString(), "Could not move file from source location");
                                    }
                                    break;

                                // Responses to a challenge take the same route as cry0 files.
                                case "cry2":
                                    try
                                    {
                                        File.Move(currentfilepath, Path.Combine(defaultfolder.ToString(), longname));
                                        if (traces) et.Trace("Form1_DragDrop", "A response to challenge was moved into WF");
                                    }
                                    catch (Exception erm)
                                    {
                                        MessageBox.Show(erm.Message.ToString(), "Could not move file from source location");
                                    }
                                    break;

                                // cry3 files also land in the default folder rather than in the
                                // vault.
                                case "cry3":
                                    try
                                    {
                                        File.Move(currentfilepath, Path.Combine(defaultfolder.ToString(), longname));
                                        if (traces) et.Trace("Form1_DragDrop", "A secured file was moved into WF");
                                    }
                                    catch (Exception erm)
                                    {
                                        MessageBox.Show(erm.Message.ToString(), "Could not move file from source location");
                                    }
                                    break;

                                // Any other ending, such as ".txt" or "docx", is locked through
                                // LockAFile and audited.
                                default: // if in question, lock it
                                    LockAFile(currentfilepath);
                                    if (traces) et.Trace(indent, currentfilepath, "was locked into the vault");
                                    AuditFile.MakeAuditEntry("FILE SECURED", currentfilepath, "using DRAGDROP operation", traces);
                                    break;

                            }
                    }
                    // Runs once after the whole batch, not once per file.
                    ScanForVulnerableFiles();
                }
                // PROBABLE OFFICE 2010 Object that has not been saved or dragged from a container source
                else
                {
                    // Data without the FileDrop format, such as an object dragged straight from an
                    // application, gets only this notice and nothing is processed.
                    MessageBox.Show("Please save this object to your desktop or to a folder first.  It cannot be processed from it's current location.", "Document cannot be dropped from current location",
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                }
            }
            else if (dropresponse == DialogResult.No)
            {
                
                // No leaves the file untouched, and the notice appears only when prompting is on.
                if (traces)et.Trace(indent, "Watch Document Request", "A document was dropped into Watchfolder");
                if (PromptOnDrop) MessageBox.Show("No actions taken on dropped file","Document Processing", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // cancelled operation
            else
            {
                // Any answer other than Yes or No, such as Cancel or closing the dialog, ends
                // here.
                if (traces)et.Trace(indent, "A document was dropped in our laps", "user cancelled actions");
                if (PromptOnDrop) MessageBox.Show("User cancelled operation","Document Processing", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
        }
        /// <summary>
        /// The Copy effect only sets the cursor and the reported effect; Form1_DragDrop itself
        /// moves or locks files rather than copying them.
        /// </summary>
        private void Form1_DragEnter(object sender, DragEventArgs e)
        {
            // accept a copy of dropped files, nothing else
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        /// <summary>
        /// Passes the mail account, product key, SMTP host, port, SSL value and the form title to
        /// the BugReport dialog, which does the sending. Only an OK result is confirmed to the
        /// user; any other result is traced as cancelled.
        /// </summary>
        private void issuesToReportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("Bug Report", "module entry");
            BugReport rep = new BugReport(emailAddress, emailPwd, productkey, smtpbox, smtpport, SSLValue, this.Text, traces, debugflag);
            DialogResult bugsdr = rep.ShowDialog();

            if (bugsdr == DialogResult.OK)
            {
                if (traces) et.Trace(indent,"Bug Report", "sent OK");
                MessageBox.Show("Thank you.  Your report was sent.", "Success",MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
            }
            else
            {
                if (traces) et.Trace(indent, "Bug Report", "CANCELLED");
           }

        }
        /// <summary>
        /// Show and Hide keep opposite Enabled states, so only the one that applies can be chosen.
        /// Showing the form hides the tray icon.
        /// </summary>
        private void ShowtoolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("ShowtoolStripMenuItem1_Click", "module entry");
            HidetoolStripMenuItem1.Enabled = true;
            ShowtoolStripMenuItem1.Enabled = false;
            notifyIcon1.Visible = false;
            Visible = true;
        }
        /// <summary>
        /// Reverses ShowtoolStripMenuItem1_Click: the tray icon becomes visible while the form is
        /// hidden.
        /// </summary>
        private void HidetoolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("HidetoolStripMenuItem1_Click", "module entry");
            HidetoolStripMenuItem1.Enabled = false;
            ShowtoolStripMenuItem1.Enabled = true;
            notifyIcon1.Visible = true;
            Visible = false;
        }
        /// <summary>
        /// A correct PIN, or a wrong PIN followed by successful HintRecovery, leads on to the
        /// Configuration dialog. Cancelling the PIN dialog or failing hint recovery returns before
        /// it opens. Afterwards, a changed password is applied through ChangePassword, stored
        /// encoded in the current user's registry, and settings are reloaded.
        /// </summary>
        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // by policy, you will ALWAYS have to enter the PIN code and get it correct to get into this feature.
            PIN getpin = new PIN();
            DialogResult pindr = getpin.ShowDialog();

            if (pindr == DialogResult.OK)
            {
                string thispin = getpin.PINcode;

                // Exact, case-sensitive string comparison with PinCode. No attempt count is kept
                // here, so each click starts afresh.
                if (thispin == PinCode)
                {
                    if (traces)
                        MessageBox.Show("Your PIN code was accepted.", "Pin Validated OK",
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    AuditFile.MakeAuditEntry("SETTINGS ACCESSED", "Correct PIN code was provided","SUCCESSFULLY", traces);
                }
                else
                {
                    MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The wrong PIN is audited as a failure before hints are offered, so a later
                    // recovery leaves two audit entries for one attempt.
                    AuditFile.MakeAuditEntry("SETTINGS ACCESSED", "Correct PIN code NOT provided", "FAILURE", traces);
                    // try to recover it by using hints
                    HintRecovery hintrecovery = new HintRecovery("Use Hints to try and recover your PIN", traces, debugflag);
                    // An OK result from HintRecovery counts as proof of identity: the stored PIN
                    // is shown in a message box and flow drops through to the settings dialog.
                    DialogResult hr2 = hintrecovery.ShowDialog();
                    if (hr2 == DialogResult.OK)
                    {
                        if (traces) et.Trace(indent, "password hints were used to allow PIN recovery",
                                          "showing user password next...");
                        MessageBox.Show(PinCode, "Here is your PIN number.  Please remember it.");
                        AuditFile.MakeAuditEntry("SETTINGS ACCESSED", "Correct PIN code recovered using HINTS", "SUCCESSFULLY", traces); 
                    }
                    else
                    {
                        if (traces) et.Trace(indent, "PIN was not validated and hints failed...", "Access DENIED");
                        MessageBox.Show("Unauthorized access attempt detected.", "INVALID PASSWORD and PIN PROVIDED");
                        AuditFile.MakeAuditEntry("SETTINGS ACCESS FAILED", "Correct PIN code was NOT RECOVERED with HINTS", "FAILURE", traces);
                        return;
                    }
                }
            }
            else
            {
                MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Only this path and the failed-hints path return early; every other path reaches
                // the Configuration dialog.
                AuditFile.MakeAuditEntry("SETTINGS ACCESSED", "User cancelled PIN Entry", "FAILURE", traces);
                return;
            }
            // End of PIN validation, get to the business of working settings/configurations
            if (traces) et.Trace("settingsToolStripMenuItem_Click", "module entry");

            // The dialog receives defaultfolder as a string. LoadRegSettings runs right after a
            // saved result so form fields are refreshed from the registry.
            Configuration cfg = new Configuration(traces, debugflag, defaultfolder.ToString());
            DialogResult cdlr = cfg.ShowDialog();

            if (cdlr == DialogResult.OK)
            {
                if (traces) et.Trace(indent, "return from settings dialog", "OK");
                if (traces)
                    MessageBox.Show("The settings were saved.", "Success", MessageBoxButtons.OK,
                                    MessageBoxIcon.Asterisk);

                LoadRegSettings();
            }
            else
            {
                // Cancelling still falls through to the password handling below, because
                // PasswordChanged is read whatever the dialog returned.
                if (traces) et.Trace("Settings operation was cancelled.", "CANCELLED");
                AuditFile.MakeAuditEntry("SETTINGS ACCESS CANCELLED", "User Cancelled Configuration operations", "CANCELLED", traces);    
            }

            //deal with password changes
            // the stringbuilder object is accessed to allow fro later iterations of password changing to function correctly
            bool password_changed = cfg.PasswordChanged;
            if (password_changed)
            {
                // ChangePassword is called only for a non-empty value. If it returns false,
                // nothing else happens: no message and no registry write.
                string newpassword = cfg.ChangedPassword;
                if (!String.IsNullOrEmpty(newpassword) && ChangePassword(newpassword))
                {
                    MessageBox.Show("The password has been changed to " + newpassword, "Password has been changed");

                    // update the application
                    IXVETRAPassword.Remove(0, IXVETRAPassword.Length);
                    // IXVETRAPassword is emptied just above and refilled in place, then mirrored
                    // into the password string field.
                    IXVETRAPassword.Append(newpassword);
                    password = IXVETRAPassword.ToString();
                    newpassword = "";
                    // encrypt and use it in the registry
                    RegistryKey HSDVkey = Registry.CurrentUser;
                    // CreateSubKey opens the HKEY_CURRENT_USER key if it exists or creates it, so
                    // the write also works the first time. The stored value is the output of
                    // Encode, not the plain text.
                    RegistryKey HSDVsubkey = HSDVkey.CreateSubKey(@"Software\IXVETRA3.0");
                    HSDVsubkey.SetValue("Password", Encode(IXVETRAPassword.ToString()));
                    HSDVsubkey.Close();
                    if (traces)
                        et.Trace("Settings - registry values for changed password have been enconded and stored",
                                  "(value not logged)");
                    AuditFile.MakeAuditEntry("SETTINGS", "User changed password", "SUCCESS", traces);
                    
                }
            }
            else
                if (traces)
                    MessageBox.Show("Password did not change", "Password change status");

            // Runs on every path that reaches the end, so after a saved dialog LoadRegSettings
            // runs twice.
            LoadRegSettings();
        }
        /// <summary>
        /// Rebuilds the vault, work and fav path fields from TripleDES under root, then lists files
        /// in the vault root and in every subfolder found by a recursive search. Each file is
        /// passed to ProcessFile, and the full paths are returned in a sorted ArrayList. Returns
        /// null when the top-level folder listing fails or IsDirEmpty reports true. In those cases
        /// NotInScan stays false, because it is set back to true only on the normal return.
        /// </summary>
        private ArrayList ScanForLockedFiles()
        {
            NotInScan = false;
            if (traces) et.Trace("ScanForLockedFiles", "module entry");
            bool stopme = false; // this allows for the lexicon to be /reloaded/

            // The capacity of 100 is only a starting size; the list grows past it and is trimmed
            // before return.
            ArrayList ourlist = new ArrayList(100); // our cumulation of files in the vault to return
            string[] subfoldersonly = null;

            // set things up - note if we are using EXTRAVAULTS then this must be separately handled.
            defaultvaultdir.Remove(0, defaultvaultdir.Length);
            defaultworkdir.Remove(0, defaultworkdir.Length);
            defaultfavdir.Remove(0, defaultfavdir.Length);
            if (TripleDES)
            {
                // With TripleDES set, the three paths are root\My Vault\TripleDESVault, its ~work
                // child and its fav child; otherwise they are the AESVault equivalents. The
                // subfolder loop later uses them to skip the work and fav folders.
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

            // Catch blocks are tried in order, and DirectoryNotFoundException and
            // PathTooLongException derive from IOException, so they must come before it and before
            // the final Exception.
            try
            {
                if (traces) et.Trace(indent, "ScanForLockedFiles, default vault dir is:", defaultvaultdir.ToString());
                // Only the immediate subfolders are listed here, with the "*." pattern. Any
                // failure is reported by type in a message box and leaves subfoldersonly null.
                subfoldersonly = Directory.GetDirectories(defaultvaultdir.ToString(), "*.", SearchOption.TopDirectoryOnly);
            }
            catch (ArgumentNullException erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "ArgumentNullException checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Argument Null Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (UnauthorizedAccessException erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "UnauthorizedAccessException checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Unauthorized Access Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (NotSupportedException erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "NotSupportedException checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Not Supported Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (PathTooLongException erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "PathTooLongException checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Path too long Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (DirectoryNotFoundException erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "DirectoryNotFoundException checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Directory Not Found Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (IOException erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "IOException checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() IO Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception erm)
            {
                if (traces) et.Trace("ScanForLockedFiles", "Exception checking for ALLDirectories.");
                MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // A failed first listing ends the scan with null, and ShowVaultBtn_Click passes that
            // on to ShowVault as the file list.
            if (subfoldersonly == null)
                return null;

            // tempvaultdir holds the same path as defaultvaultdir, and the rest of the scan lists
            // that path.
            string tempvaultdir = defaultvaultdir;

            // ignore any folders that names begin with "~", and any files other than folders and files

            if (subfoldersonly.Length != 0)
                if (!IsDirEmpty(tempvaultdir.ToString()))
                {
                    // list the folders and files in the savedfolder
                    try
                    {
                        if (traces) et.Trace(indent, "ScanForLockedFiles, default tempvault dir is:",
                                          tempvaultdir.ToString());
                        // When subfolders exist, the listing is redone with AllDirectories, so
                        // nested folders at any depth are scanned too. If this second call fails,
                        // the earlier top-level list is kept and used.
                        subfoldersonly = Directory.GetDirectories(tempvaultdir.ToString(), "*.", SearchOption.AllDirectories);
                    }
                    catch (Exception erm)
                    {
                        if (traces) et.Trace("ScanForLockedFiles EXCEPTION", erm.Message.ToString());
                        MessageBox.Show(erm.Message.ToString(), "ScanForLockedFiles() Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    // Reached only when IsDirEmpty returned true, which happens only when its own
                    // directory listing threw, so the scan ends with null.
                    MessageBox.Show(subfoldersonly.ToString(), "Empty subfolder detected", MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                    return null;
                }

            // With no subfolders at all, stopme skips the subfolder loop and only root files are
            // collected.
            if (subfoldersonly.Length == 0) stopme = true;
            if (MainWatchList.Items.Count > 0)
                MainWatchList.Items.Clear();
            //process files first
            string[] filearray = Directory.GetFiles(tempvaultdir.ToString());
            if (traces) et.Trace("ScanForLockedFiles", "Looking for files in vault root dir next...");

            string locationname; // pointer to current location we are searching
            string[] filesinsubdir; // a set of file tempnames from subdir listings

            // process each file in the savedfolder only
            foreach (string tempname in filearray)
            {
                // GetFiles returns only files, so File.Exists fails only if a file vanished
                // between the listing and the check. Such names are left out of the returned list.
                if (File.Exists(tempname))
                {
                    ProcessFile(tempname); // place file priority as needed in vault
                    ourlist.Add(tempname); // cumulate the lexicon
                }
                else
                {
                    if (debugflag) MessageBox.Show(tempname, "Not a valid file or directory.", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
            // Subfolder paths are compared by exact string equality with the TripleDES work
            // folder, the current work folder and the fav folder. Only those three are skipped;
            // folders nested inside them come from the recursive listing and are scanned. For
            // example, root\My Vault\AESVault\~work is skipped but root\My
            // Vault\AESVault\~work\old is not.
            if (!stopme)
            {
                // not emptymain, just do the subfolders remaining...
                foreach (string locationname1 in subfoldersonly)
                {
                    // skip our including the ~work folder contents in the CommonVault
                    if (locationname1.Equals(defaultTripleDESworkdir.ToString()) ||
                        locationname1.Equals(defaultworkdir.ToString()) ||
                        locationname1.Equals(defaultfavdir.ToString()))
                    {
                    }
                        //do not scan there  
                    else
                    {
                        // get rest of files
                        if (traces) et.Trace("Looking for files in vault subdir named", locationname1.ToString());

                        try
                        {
                            // Lists files directly inside this folder only; its own subfolders
                            // appear as separate entries of subfoldersonly.
                            filesinsubdir = Directory.GetFiles(locationname1.ToString());

                            foreach (string tempname in filesinsubdir)
                            {
                                if (File.Exists(tempname))
                                {
                                    ProcessFile(tempname);
                                    ourlist.Add(tempname); // cumulate the lexicon
                                }
                                else
                                {
                                    if (debugflag) MessageBox.Show(locationname1, "Not a valid file or directory.", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                }
                            }
                        }
                        catch (Exception erm)
                        {
                            // A failure ends the listing of this one folder but not the loop.
                            // Files already processed from it stay in the list, and the error is
                            // shown only when debugflag is set.
                            if (debugflag) MessageBox.Show(erm.ToString(), "EXCEPTION CAUGHT", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }               
                    }
                }

            }
            // Trims spare capacity, marks the scan finished, then sorts the full paths with the
            // default comparer. The result is ordered by path rather than by the order the files
            // were found.
            ourlist.TrimToSize();
            NotInScan = true;
            ourlist.Sort();
            return ourlist;
        }
        /// <summary>
        /// Audits the attempt with the Windows user name, then applies the same PIN and
        /// hint-recovery gate as the settings handler. On success it reloads registry settings,
        /// rebuilds the vault paths, scans the vault and shows the list in ShowVault. A file chosen
        /// there must pass the IXVETRAPassword check or hint recovery before UnLockAFile runs and
        /// the unlocked copy is started. ScanForVulnerableFiles runs at the end unless an early
        /// return skips it.
        /// </summary>
        private void ShowVaultBtn_Click(object sender, EventArgs e)
        {
            if (traces) et.Trace("ShowVaultBtn_Click", "module entry - show vault contents to user");
            AuditFile.MakeAuditEntry("Show Vault Button Clicked", "User attempting Vault Access", Environment.UserName.ToString(), traces);
            // confirm user identity
            PIN getpin = new PIN();
            DialogResult pindr = getpin.ShowDialog();

            if (pindr == DialogResult.OK)
            {
                string thispin = getpin.PINcode;

                // Same exact comparison with PinCode as in settingsToolStripMenuItem_Click.
                if (thispin == PinCode)
                {
                    if (traces)
                        MessageBox.Show("Your PIN code was accepted.", "Pin Validated OK",
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    AuditFile.MakeAuditEntry("Show Vault Button Clicked", "Pin Validated OK", "Vault ACCESS GRANTED", traces);
                }
                else
                {
                    MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AuditFile.MakeAuditEntry("Show Vault Button Clicked", "Pin NOT Validated", "HINT RECOVERY INITIATED", traces);
                    // try to recover it by using hints
                    HintRecovery hintrecovery = new HintRecovery("Use Hints to try and recover your PIN", traces, debugflag);
                    // Successful hint recovery shows the PIN and grants vault access in the same
                    // way as a correct PIN.
                    DialogResult hr2 = hintrecovery.ShowDialog();
                    if (hr2 == DialogResult.OK)
                    {
                        if (traces) et.Trace(indent, "password hints were used to allow PIN recovery",
                                          "showing user password next...");
                        MessageBox.Show(PinCode, "Here is your PIN number.  Please remember it.");
                        AuditFile.MakeAuditEntry("Show Vault Button Clicked", "HINT RECOVERY WORKED", "Vault ACCESS GRANTED and PIN SHOWN to user", traces);
                    }
                    else
                    {
                        if (traces) et.Trace(indent, "PIN was not validated and hints failed...", "Access DENIED");
                        MessageBox.Show("Unauthorized access attempt detected.", "INVALID PASSWORD and PIN PROVIDED");
                        AuditFile.MakeAuditEntry("Show Vault Button Clicked", "HINT RECOVERY FAILED", "Vault ACCESS NOT GRANTED and PIN NOT SHOWN to user", traces);
                        return;
                    }
                }
            }
            else
            {
                // Cancelling PIN entry is audited before the message appears, and the method
                // returns without scanning.
                AuditFile.MakeAuditEntry("Show Vault Button Clicked", "ABORT OR CANCEL AT PIN ENTRY", "Vault ACCESS NOT GRANTED", traces);
                MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
                // End of PIN validation, get to the business of opening the vault files    
            if (pindr == DialogResult.OK)
            {
                // Registry settings are reloaded before the vault paths are derived from
                // TripleDES.
                LoadRegSettings();
                // set for proper scope of configuration...
                defaultvaultdir.Remove(0, defaultvaultdir.Length);
                defaultworkdir.Remove(0, defaultworkdir.Length);
                defaultfavdir.Remove(0, defaultfavdir.Length);
                // Derives the same three paths that ScanForLockedFiles derives again when it
                // starts.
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

                // Lexicon is null when the scan could not list the vault, and it is passed to
                // ShowVault without a check.
                ArrayList Lexicon = ScanForLockedFiles();

                // ShowVault receives the product key, mail settings, SSL value and DeviceID along
                // with the list and the cipher choice. FiletoUnlock is read from it only after an
                // OK result.
                ShowVault sv = new ShowVault(productkey, Lexicon, traces, debugflag, TripleDES, emailSettings, SSLValue, DeviceID);
                DialogResult svdr = sv.ShowDialog();

                if (svdr == DialogResult.OK)
                {
                    if (traces) et.Trace(indent, "ShowVaultBtn_Click", "DialogResult was OK");
                    // protectfilename must be non-null and exist on disk; otherwise nothing is
                    // unlocked and the handler goes straight to Show.
                    string protectfilename = sv.FiletoUnlock;

                    // try to unlock and open a file here
                    if (protectfilename != null) if (File.Exists(protectfilename))
                        {
                            PwdEntry pe = new PwdEntry("You must provide a password to unlock this file", traces);
                            DialogResult pedr = pe.ShowDialog();
                            if (pedr == DialogResult.OK)
                            {
                                // password validation - if needed
                                if (pe.Password != IXVETRAPassword.ToString())
                                {
                                    // The typed password is compared exactly with IXVETRAPassword.
                                    // A mismatch leads to hint recovery; success there shows the
                                    // stored password and lets the unlock go ahead.
                                    MessageBox.Show(
                                        "Invalid or incorrect password was provided.  We will try hint recovery next.",
                                        "Security Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    // try to recover it by using hints
                                    HintRecovery hintrecovery = new HintRecovery("Use Hints to try and recover your password", traces, debugflag);
                                    DialogResult hr2 = hintrecovery.ShowDialog();
                                    if (hr2 == DialogResult.OK)
                                    {
                                        if (traces) et.Trace(indent, "password hints were used to allow recovery",
                                                          "showing user password next...");
                                        MessageBox.Show(IXVETRAPassword.ToString(), "Here is your password.  Please remember it.");
                                        AuditFile.MakeAuditEntry("Vault file unlock request", "HINT RECOVERY WORKED for password failure", "FILE ACCESS GRANTED to user", traces);
                                    }
                                    else
                                    {
                                        if (traces)
                                            et.Trace("\t ", "password not validated and hints failed...");
                                        MessageBox.Show("Unauthorized access attempt detected.", "INVALID PASSWORD PROVIDED");
                                        AuditFile.MakeAuditEntry("Vault file unlock request", "HINT RECOVERY FAILED for password recovery", "FILE ACCESS NOT GRANTED", traces);
                                        // This return skips both Show and ScanForVulnerableFiles.
                                        return;
                                    }
                                }
                                // The file to open is looked for in defaultfolder under the name
                                // held in unencryptedfilename, read after UnLockAFile returns. If
                                // no such file exists, nothing is opened.
                                UnLockAFile(protectfilename);
                                AuditFile.MakeAuditEntry("FILE UNLOCKED", protectfilename, "Placed in user custody", traces);
                                string exec = Path.Combine(defaultfolder.ToString(), unencryptedfilename);
                                if (File.Exists(exec))
                                {
                                    // Only a Win32Exception from Process.Start is shown to the
                                    // user; the other caught failures are traced only when traces
                                    // is set.
                                    try { System.Diagnostics.Process.Start(exec); }

                                    catch (ObjectDisposedException erm)
                                    { if (traces) et.Trace(indent, "ShowVaultBtn_Click encoundered an ObjectDisposedException", erm.Message.ToString()); }
                                    catch (Win32Exception erm)
                                    {
                                        if (traces) et.Trace(indent, "ShowVaultBtn_Click encoundered an Win32Exception", erm.Message.ToString());
                                        MessageBox.Show(exec + "\n\n" + erm.Message.ToString(), "The unlocked file could not be opened", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    }
                                    catch (ArgumentException erm)
                                    { if (traces) et.Trace(indent, "ShowVaultBtn_Click encoundered an ArgumentException", erm.Message.ToString()); }
                                    catch (InvalidOperationException erm)
                                    { if (traces) et.Trace(indent, "ShowVaultBtn_Click encoundered an InvalidOperationException", erm.Message.ToString()); }
                                }
                            }
                        }

                }
                else
                {
                    // Any result from ShowVault other than OK is audited as a refused unlock.
                    if (traces) et.Trace(indent, "ShowVaultBtn_Click", "DialogResult was NOT OK");
                    AuditFile.MakeAuditEntry("Vault file unlock request", "DialogResult was NOT OK", "FILE ACCESS NOT GRANTED", traces);
                }
                // Makes the form visible again on both the OK and the non-OK path.
                Show();
            }
            else
            {
                MessageBox.Show("A valid PIN was not provided.", "Access DENIED", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AuditFile.MakeAuditEntry("Vault Access attempted", "Valid PIN not provided", "ACCESS NOT GRANTED", traces);
            }
            // Runs on every path that passes the PIN gate and does not return at the password
            // check.
            ScanForVulnerableFiles();
        }
        /// <summary>
        /// Returns false whenever Directory.GetDirectories succeeds, even for a folder with no
        /// subfolders and no files. It returns true only when the call throws, after showing the
        /// exception's message. For example, an existing empty folder gives false, while a path
        /// that does not exist gives true through DirectoryNotFoundException.
        /// </summary>
        private bool IsDirEmpty(string path)
        {
            bool isempty = false;

            // As in ScanForLockedFiles, the more specific exception types must come before
            // IOException and Exception, or their catch blocks would never be reached.
            try
            {
                string[] listofdirs = Directory.GetDirectories(path, "*.", SearchOption.AllDirectories);
                isempty = false;

            }
            catch (ArgumentNullException erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() Argument Null Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (UnauthorizedAccessException erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() Unauthorized Access Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (NotSupportedException erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() Not Supported Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (PathTooLongException erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() Path too long Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (DirectoryNotFoundException erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() Directory Not Found Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (IOException erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() IO Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception erm)
            {
                isempty = true;
                MessageBox.Show(erm.Message.ToString(), "IsDirEmpty() Exception checking for ALLDirectories.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            if (traces) et.Trace("IsDirEmpty: ", isempty.ToString());
            return isempty;
        }
    }
}
