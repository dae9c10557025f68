/*
 * Decides whether a file should be handled from its extension and a string of eleven checkbox
 * flags. It also encrypts a file and moves the result into a vault work folder for secure
 * transfer, reports the outcome of an asynchronous send, and re-checks the user's password once it
 * is marked expired. Lock2Send relies on shared form state: it writes password,
 * unencryptedfilename and TripleDES before calling OutputFileNameEn and EncryptFile, then reads
 * encryptedfilename back and reuses the newpath buffer. Its file-step failures go through
 * DescribeException and ReportLock2SendError, which show a message and let the method carry on.
 * Lock2Send and ValidatePassword both write to the audit file.
 */
namespace IXVETRA
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns true when the file's extension is picked by the user's custom list or by a
        /// checkbox category whose flag is set. The flags are read by position as single characters
        /// "0" or "1", indexes 0 through 10, each tied to one category list. A path with no dot is
        /// never watched.
        /// </summary>
        private bool IsWatched(string pathname)
        {
            if (this.traces)
                this.et.Trace("IsWatched entry with", pathname);
            // lastDot ends up at the index of the final dot, and searchStart moves past each dot
            // found.
            int lastDot = 0;
            int searchStart = 0;
            // A null status falls back to eleven flags with the first four set and the rest
            // cleared.
            string status = this.ckbxstatus.ToString();
            if (status == null)
                status = "11110000000";
            bool watched = false;
            if (this.debugflag)
                MessageBox.Show(pathname, "is the name of the file passed in IsWatch.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            if (pathname.Contains("."))
            {
                // Scans forward one dot at a time so lastDot lands on the last one; for example
                // "a.b.docx" finds dots at 1 and 3 and keeps 3.
                while (pathname.IndexOf(".", searchStart) != -1)
                {
                    lastDot = pathname.IndexOf(".", searchStart);
                    searchStart = lastDot + 1;
                }
                // The extension keeps its leading dot and is uppercased, so "a.b.docx" gives
                // ".DOCX" and a one-letter extension has Length 2.
                string extension = pathname.Substring(lastDot, pathname.Length - lastDot).ToUpper();
                // Files whose extension is exactly ".CRY" are never watched.
                if (extension == ".CRY")
                    return false;

                char[] separators = new char[] { ' ', ',', ':', '\t' };
                // The custom list is split on space, comma, colon and tab. The comparison below is
                // exact and case-sensitive against the dotted uppercase form, so an entry matches
                // only when it is written like ".XYZ".
                string[] customExtensions = this.UserCustomString.ToString().Split(separators);
                foreach (string customExtension in customExtensions)
                {
                    if (customExtension == extension)
                        return true;
                    // For one-letter extensions with the source-and-script flag (index 9) set, the
                    // sourceandscriptstring list is consulted. This sits inside the loop, so it is
                    // tried for each custom entry, and at least once because Split always returns
                    // one element.
                    if (extension.Length == 2 && status.Substring(9, 1) == "1")
                    {
                        if (this.sourceandscriptstring.Contains(extension))
                            return true;
                    }
                }

                // A remaining one-letter extension is rejected as soon as any of the eleven flags
                // is "0"; it reaches the category checks only when every flag is "1".
                if (extension.Length == 2)
                {
                    for (int bit = 0; bit <= 10; bit++)
                    {
                        if (status.Substring(bit, 1) == "0")
                            return false;
                    }
                }
                // ".CS" and ".PP" are turned down outright when the source-and-script flag is
                // cleared, and ".DB" when the database flag (index 5) is cleared, before any list
                // is checked.
                if ((extension == ".CS" || extension == ".PP") && status.Substring(9, 1) == "0")
                    return false;
                if (extension == ".DB" && status.Substring(5, 1) == "0")
                    return false;

                // Unlike the loop above, this is a substring test on the whole custom string, so
                // ".DOC" is accepted when the string holds ".DOCX".
                if (extension.Length > 2 && this.UserCustomString.ToString().Contains(extension))
                    return true;
                if (this.debugflag)
                    MessageBox.Show(extension, "Document extension extracted in IsWatch.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                if (this.debugflag)
                    MessageBox.Show(status, extension + ": Checkbox bit status in IsWatch.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                // Each flag that is "1" lets its category list claim the extension through a
                // substring test. watched becomes true if any enabled list contains it, and no
                // later check resets it.
                if (status.Substring(0, 1) == "1" && this.worddocfilestring.Contains(extension))
                    watched = true;
                if (status.Substring(1, 1) == "1" && this.spreadsheetstring.Contains(extension))
                    watched = true;
                if (status.Substring(2, 1) == "1" && this.presentationstring.Contains(extension))
                    watched = true;
                if (status.Substring(3, 1) == "1" && this.textfilestring.Contains(extension))
                    watched = true;
                if (status.Substring(4, 1) == "1" && this.mediafilestring.Contains(extension))
                    watched = true;
                if (status.Substring(5, 1) == "1" && this.databasefilestring.Contains(extension))
                    watched = true;
                if (status.Substring(6, 1) == "1" && this.webpagefilestring.Contains(extension))
                    watched = true;
                if (status.Substring(7, 1) == "1" && this.cadfilestring.Contains(extension))
                    watched = true;
                if (status.Substring(8, 1) == "1" && this.archivefilestring.Contains(extension))
                    watched = true;
                if (status.Substring(9, 1) == "1" && this.sourceandscriptstring.Contains(extension))
                    watched = true;
                if (status.Substring(10, 1) == "1" && this.commonfilestring.Contains(extension))
                    watched = true;
            }
            if (this.traces)
                this.et.Trace(this.indent, "exit val:", watched.ToString());
            return watched;
        }

        /// <summary>
        /// Maps an exception to a spaced display label and returns its type name through typeName.
        /// The path and directory types are tested before IOException because both derive from it,
        /// and anything unmatched falls back to "Exception".
        /// </summary>
        private static string DescribeException(Exception ex, out string typeName)
        {
            if (ex is ArgumentNullException)
            {
                typeName = "ArgumentNullException";
                return "Argument Null Exception";
            }
            if (ex is UnauthorizedAccessException)
            {
                typeName = "UnauthorizedAccessException";
                return "Unauthorized Access Exception";
            }
            if (ex is NotSupportedException)
            {
                typeName = "NotSupportedException";
                return "Not Supported Exception";
            }
            if (ex is PathTooLongException)
            {
                typeName = "PathTooLongException";
                return "Path too long Exception";
            }
            if (ex is DirectoryNotFoundException)
            {
                typeName = "DirectoryNotFoundException";
                return "Directory Not Found Exception";
            }
            if (ex is IOException)
            {
                typeName = "IOException";
                return "IO Exception";
            }
            typeName = "Exception";
            return "Exception";
        }

        /// <summary>
        /// Logs the trace text when tracing is on, then shows the exception message in a modal
        /// error box with the given caption. It does not rethrow, so the caller continues with its
        /// next step.
        /// </summary>
        private void ReportLock2SendError(Exception ex, string traceText, string caption)
        {
            if (this.traces)
                this.et.Trace("Lock2Send", traceText);
            MessageBox.Show(ex.Message.ToString(), caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Encrypts the file at path with key2use, moves the result into the vault work folder,
        /// then removes the cleartext original. Returns false only for a null path or a file that
        /// does not exist. Once encryption runs it returns true, even if later file steps reported
        /// errors.
        /// </summary>
        private bool Lock2Send(string path, string key2use)
        {
            if (this.traces)
                this.et.Trace("Lock2Send, entry parm:", path);
            if (path == null)
                return false;

            if (File.Exists(path))
            {
                if (this.traces)
                    this.et.Trace(this.indent, "Lock2Send, file exists at specified path", path);
                // Recorded in shared state and read again later for the audit entry.
                this.unencryptedfilename = path;
            }
            else
            {
                if (this.traces)
                    this.et.Trace(this.indent, "Lock2Send, file does not exist at specified path", path);
                return false;
            }

            // Triple DES is forced on for this encryption, and the previous setting is saved so it
            // can be restored once EncryptFile returns.
            this.password = key2use;
            bool previousTripleDES = this.TripleDES;
            this.TripleDES = true;

            if (this.unencryptedfilename == "")
            {
                if (this.debugflag)
                    MessageBox.Show("File was not secured.", "Error!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (this.traces)
                    this.et.Trace("Lock2Send", "FAILED!");
                return false;
            }

            if (this.traces)
                this.et.Trace(this.indent, "Lock2Send", "calling OutputFileNameEn next...");
            // OutputFileNameEn runs before EncryptFile; encryptedfilename, traced here, is then
            // read as the path of the encrypted output.
            this.OutputFileNameEn();
            if (this.traces)
                this.et.Trace("Lock2Send back calling OutputFileNameEn", this.encryptedfilename);
            this.EncryptFile();
            if (this.traces)
                this.et.Trace("Lock2Send", "back from EncryptFile call");

            // Keeps only the text after the last directory separator, so "C:\w\name.ext" gives
            // "name.ext". With no separator, LastIndexOf returns -1 and the whole string is kept.
            int fileNameStart = this.encryptedfilename.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            string fileName = this.encryptedfilename.Substring(fileNameStart);
            if (this.traces)
                this.et.Trace(this.indent, "Lock2Send, outfile is:", fileName);

            // The vault folders follow the restored setting, not the Triple DES setting used for
            // this encryption.
            this.TripleDES = previousTripleDES;
            if (this.TripleDES)
            {
                defaultvaultdir = Path.Combine(root, "My Vault", "TripleDESVault");
                this.defaultworkdir = Path.Combine(root, "My Vault", "TripleDESVault", "~work");
                this.defaultfavdir = Path.Combine(root, "My Vault", "TripleDESVault", "fav");
            }
            else
            {
                defaultvaultdir = Path.Combine(root, "My Vault", "AESVault");
                this.defaultworkdir = Path.Combine(root, "My Vault", "AESVault", "~work");
                this.defaultfavdir = Path.Combine(root, "My Vault", "AESVault", "fav");
            }

            // newpath is a shared buffer, so it is cleared first. It becomes the work folder, a
            // separator, the file name and ".cry3", for example
            // "...\TripleDESVault\~work\name.ext.cry3".
            this.newpath.Remove(0, this.newpath.Length);
            this.newpath.Append(this.defaultworkdir + Path.DirectorySeparatorChar);
            this.newpath.Append(fileName);
            this.newpath.Append(".cry3");
            if (this.traces)
                this.et.Trace(this.indent, "file newpath to vault is", this.newpath.ToString());

            if (Directory.Exists(this.defaultworkdir))
            {
                if (this.traces)
                    this.et.Trace(this.indent, "Lock2Send vault work dir now contains:", this.newpath.ToString());
            }
            else
            {
                // A failure to create the work folder is only reported, and the method goes on to
                // the later steps.
                try
                {
                    Directory.CreateDirectory(this.defaultworkdir);
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send created vault work dir", this.defaultworkdir);
                }
                catch (Exception ex)
                {
                    string typeName;
                    string kind = DescribeException(ex, out typeName);
                    this.ReportLock2SendError(ex, typeName + " encountered when creating vault dir",
                        "Lock2Send() " + kind + " creating vault dir");
                }
            }

            // Any earlier vault copy under the same name is removed before the new one is copied
            // in.
            if (File.Exists(this.newpath.ToString()))
            {
                if (this.traces)
                    this.et.Trace(this.indent, "Lock2Send", "previous copy of file found in vault, removing it next...");
                try
                {
                    File.Delete(this.newpath.ToString());
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send, deleted", this.newpath.ToString());
                }
                catch (Exception ex)
                {
                    string typeName;
                    string kind = DescribeException(ex, out typeName);
                    this.ReportLock2SendError(ex, typeName + " encountered when deleting existing vault file",
                        "Lock2Send() " + kind + " deleting existing vault file");
                }
            }

            // fileName is a bare name, so this check and the copy and delete below resolve it
            // against the process's current directory.
            if (File.Exists(fileName))
            {
                try
                {
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send source file:", fileName);
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send destination file:", this.newpath.ToString());
                    File.Copy(fileName, this.newpath.ToString(), true);
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send, copied file to vault destination", this.newpath.ToString());
                }
                catch (Exception ex)
                {
                    string typeName;
                    string kind = DescribeException(ex, out typeName);
                    string caption;
                    // The caption for a path-too-long error drops the "Lock2Send()" prefix, and a
                    // plain Exception gets its own wording.
                    if (ex is PathTooLongException)
                        caption = kind + " copying encrypted file from working dir to vault";
                    else if (typeName == "Exception")
                        caption = "Lock2Send() Lock2Send Exception copying encrypted file from working dir to vault";
                    else
                        caption = "Lock2Send() " + kind + " copying encrypted file from working dir to vault";
                    this.ReportLock2SendError(ex, typeName + " encountered when copying file from work dir to vault", caption);
                }
            }

            // The encrypted working copy is removed after the copy step, including when the copy
            // reported an error.
            if (File.Exists(fileName))
            {
                try
                {
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send deleting file:", fileName);
                    File.Delete(fileName);
                    if (this.traces)
                        this.et.Trace(this.indent, "Lock2Send, removed file:", fileName);
                }
                catch (Exception ex)
                {
                    string typeName;
                    string kind = DescribeException(ex, out typeName);
                    this.ReportLock2SendError(ex, typeName + " encountered when removing encrypted file from working dir",
                        "Lock2Send() " + kind + " deleting encrypted file from working dir");
                }
            }

            // The cleartext original is deleted only when the vault copy exists, so a failed copy
            // leaves it in place.
            if (File.Exists(this.newpath.ToString()))
            {
                if (this.traces)
                    this.et.Trace("Lock2Send, file exists in vault", this.newpath.ToString());
                if (path != "")
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                        if (this.traces)
                            this.et.Trace("Lock2Send, deleting WF copy ", path);
                    }
                    catch (Exception ex)
                    {
                        string typeName;
                        string kind = DescribeException(ex, out typeName);
                        this.ReportLock2SendError(ex, typeName + " when deleting original copy of cleartext file",
                            "Lock2Send() " + kind + " deleting unencrypted file from watch dir");
                    }
                }
            }

            // The audit entry pairs the cleartext and encrypted names and is written on every path
            // that gets this far.
            this.AuditFile.MakeAuditEntry("FILE ENCRYPTED FOR SECURE TRANSFER", this.unencryptedfilename, this.encryptedfilename, this.traces);
            if (this.traces)
                this.et.Trace(this.indent, "Lock2Send,  module exit after locking", this.encryptedfilename);
            return true;
        }

        /// <summary>
        /// Handles completion of an asynchronous send whose user state is a string token; a null
        /// token makes it do nothing. mailSent is true only when there was no error and the send
        /// was not cancelled, and a failure shows either the cancellation or the error message.
        /// </summary>
        public void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            string token = (string)e.UserState;
            if (token != null)
            {
                try
                {
                    this.mailSent = e.Error == null && !e.Cancelled;
                    if (this.traces)
                        this.et.Trace("Form1|SendCompletedCallback: mailsent " + this.mailSent + " for ", token);
                    if (!this.mailSent)
                        MessageBox.Show(e.Cancelled ? "The send was cancelled." : e.Error.Message, "The secured file could not be sent.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else if (this.debugflag)
                        MessageBox.Show("Form1|SendCompletedCallback: Message sent.", "Success", MessageBoxButtons.OK);
                }
                catch (Exception ex)
                {
                    // Any exception thrown while reporting is only traced, never shown.
                    if (this.traces)
                        this.et.Trace("Form1|SendCompletedCallback: encountered Null Reference Exception", ex.Message.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true at once unless the password is marked expired; otherwise it asks for the
        /// password in a PwdEntry dialog. The entry must pass StrongPwdChk.StrongCheck before it is
        /// compared with IXVETRAPassword, and a mismatch falls back to hint recovery.
        /// </summary>
        private bool ValidatePassword(string msg)
        {
            if (!this.PasswordExpired)
                return true;

            if (this.traces)
                this.et.Trace("ValidatePassword", "User prompted to validate current password");
            bool valid = false;
            PwdEntry entry = new PwdEntry(msg, this.traces);
            if (entry.ShowDialog() == DialogResult.OK)
            {
                if (this.traces)
                    this.et.Trace(this.indent, "ValidatePassword", "DialogResult was OK - calling StrongCheck module");
                if (StrongPwdChk.StrongCheck(entry.Password.ToString(), this.traces, this.debugflag))
                {
                    if (this.traces)
                        this.et.Trace(this.indent, "ValidatePassword", "StrongCheck test passed");
                    if (this.debugflag)
                        MessageBox.Show(entry.Password.ToString(), "Password entered PASSED strong check.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // Only an exact match clears PasswordExpired. Success through hint recovery
                    // returns true but leaves the flag set, so the next call prompts again.
                    if (entry.Password.ToString() == this.IXVETRAPassword.ToString())
                    {
                        this.PasswordExpired = false;
                        valid = true;
                        if (this.traces)
                            this.et.Trace(this.indent, "ValidatePassword", "Password matched stored password value.");
                    }
                    else
                    {
                        valid = false;
                        if (this.traces)
                            this.et.Trace(this.indent, "ValidatePassword", "Password did not match stored password value.");
                        MessageBox.Show("Invalid or incorrect password was provided.  We will try hint recovery next.", "Security Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        // If hint recovery succeeds, the stored password is shown to the user and
                        // an access-granted audit entry is written; if it fails, an access-refused
                        // entry is written.
                        HintRecovery recovery = new HintRecovery("Use Hints to try and recover your password", this.traces, this.debugflag);
                        if (recovery.ShowDialog() == DialogResult.OK)
                        {
                            if (this.traces)
                                this.et.Trace(this.indent, "password hints were used to allow recovery", "showing user password next...");
                            MessageBox.Show(this.IXVETRAPassword.ToString(), "Here is your password.  Please remember it.");
                            this.AuditFile.MakeAuditEntry("Validate Password request", "HINT RECOVERY WORKED for password failure", "ACCESS GRANTED", this.traces);
                            valid = true;
                        }
                        else
                        {
                            if (this.traces)
                                this.et.Trace(this.indent, "Validate Password", "password was not validated and hints failed...");
                            MessageBox.Show("Unauthorized access attempt detected.", "INVALID HINT DATA PROVIDED");
                            this.AuditFile.MakeAuditEntry("Vault file unlock request", "HINT RECOVERY FAILED for password recovery", "ACCESS NOT GRANTED", this.traces);
                            valid = false;
                        }
                    }
                }
                else
                {
                    // An entry that fails the strength check is refused without being compared to
                    // the stored password.
                    if (this.traces)
                        this.et.Trace(this.indent, "ValidatePassword", "StrongCheck test failed");
                    if (this.debugflag)
                        MessageBox.Show(entry.Password.ToString(), "Password FAILED strong check.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    valid = false;
                }
            }
            else
            {
                // Cancelling or closing the dialog counts as a failed validation.
                if (this.traces)
                    this.et.Trace("ValidatePassword", "DialogResult other than OK");
                MessageBox.Show("Password results aborted or otherwise unsuccessful.", "Password Attempt Aborted", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                valid = false;
            }
            return valid;
        }
    }
}
