using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace IXVETRA
{
    public partial class Form1 : Form
    {
        #region Member variables
        private static string root = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        private static string defaultpgmdir = Path.Combine(root, "My Vault");
        private static string defaultdatadir = Path.Combine(root, "My Vault", "Data");
        private static string defaultstartupdir = Path.Combine(root, "My Vault", "My WatchFolder");
        private static string defaultvaultdir = Path.Combine(defaultpgmdir, "AESVault");
        private static string defaultTripleDESVaultdir = Path.Combine(defaultpgmdir, "TripleDESVault");
        #endregion
        #region Check outlook settings
        private bool CheckOutlookSettings()
        {
            // First, see if it's Outlook 2007, if so, the registry key is different. Once 2007 is established, continue checking
            RegistryKey OutlookRegKey;
            bool retval = false;

            OutlookRegKey = Microsoft.Win32.Registry.CurrentUser;
            OutlookRegKey = OutlookRegKey.OpenSubKey("Software\\Microsoft\\Office\\12.0\\Outlook\\Security\\", true);
            if (OutlookRegKey != null)
            {
                OutlookRegKey = Microsoft.Win32.Registry.CurrentUser;
                OutlookRegKey = OutlookRegKey.OpenSubKey("Software\\Microsoft\\Office\\12.0\\Outlook\\Security\\", false);

                if (OutlookRegKey != null)
                {
                    object oSecurityKey = OutlookRegKey.GetValue("Level1Remove");
                    string value = (string)oSecurityKey;

                    if (string.IsNullOrEmpty(value))
                    {
                        value = value + "cry;cry2;cry3;";
                        OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\12.0\\Outlook\\Security\\");
                        OutlookRegKey.SetValue("Level1Remove", value);
                        retval = true;
                    }
                    else if (value.Contains("cry;cry2;cry3;"))
                    {
                        retval = true;
                    }
                    else
                    {
                        value = value.TrimEnd(';') + ";cry;cry2;cry3;";
                        OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\12.0\\Outlook\\Security\\");
                        OutlookRegKey.SetValue("Level1Remove", value);
                        retval = true;
                    }
                }
                else
                {
                    OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\12.0\\Outlook\\Security\\");
                    OutlookRegKey.SetValue("Level1Remove", "cry;cry2;cry3;");
                    retval = true;
                }
            }
            else
            {
                OutlookRegKey = Microsoft.Win32.Registry.CurrentUser;
                OutlookRegKey = OutlookRegKey.OpenSubKey("Software\\Microsoft\\Office\\11.0\\Outlook\\Security\\", true); // office 2k3 registry key
                if (OutlookRegKey != null)
                {
                    OutlookRegKey = Microsoft.Win32.Registry.CurrentUser;
                    OutlookRegKey = OutlookRegKey.OpenSubKey("Software\\Microsoft\\Office\\11.0\\Outlook\\Security\\", false);

                    if (OutlookRegKey != null)
                    {
                        object oSecurityKey = OutlookRegKey.GetValue("Level1Remove");
                        string value = (string)oSecurityKey;

                        if (string.IsNullOrEmpty(value))
                        {
                            value = value + "cry;cry2;cry3;";
                            OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\11.0\\Outlook\\Security\\");
                            OutlookRegKey.SetValue("Level1Remove", value);
                            retval = true;
                        }
                        else if (value.Contains("cry;cry2;cry3;"))
                        {
                            retval = true;
                        }
                        else
                        {
                            value = value.TrimEnd(';') + ";cry;cry2;cry3;";
                            OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\11.0\\Outlook\\Security\\");
                            OutlookRegKey.SetValue("Level1Remove", value);
                            retval = true;
                        }
                    }
                    else
                    {
                        OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\11.0\\Outlook\\Security\\");
                        OutlookRegKey.SetValue("Level1Remove", "cry;cry2;cry3;");
                        retval = true;
                    }
                }
                else
                {
                    OutlookRegKey = Microsoft.Win32.Registry.CurrentUser;
                    OutlookRegKey = OutlookRegKey.OpenSubKey("Software\\Microsoft\\Office\\10.0\\Outlook\\Security\\", true);
                    if (OutlookRegKey != null)
                    {
                        OutlookRegKey = Microsoft.Win32.Registry.CurrentUser;
                        OutlookRegKey = OutlookRegKey.OpenSubKey("Software\\Microsoft\\Office\\10.0\\Outlook\\Security\\", false);

                        if (OutlookRegKey != null)
                        {
                            object oSecurityKey = OutlookRegKey.GetValue("Level1Remove");
                            string value = (string)oSecurityKey;

                            if (string.IsNullOrEmpty(value))
                            {
                                value = value + "cry;cry0;cry2;cry3;";
                                OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\10.0\\Outlook\\Security\\");
                                OutlookRegKey.SetValue("Level1Remove", value);
                                retval = true;
                            }
                            else if (value.Contains("cry;cry0;cry2;cry3;"))
                            {
                                retval = true;
                            }
                            else
                            {
                                value = value.TrimEnd(';') + ";cry;cry0;cry2;cry3;";
                                OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\10.0\\Outlook\\Security\\");
                                OutlookRegKey.SetValue("Level1Remove", value);
                                retval = true;
                            }
                        }
                        else
                        {
                            OutlookRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\10.0\\Outlook\\Security\\");
                            OutlookRegKey.SetValue("Level1Remove", "cry;cry0;cry2;cry3;");
                            retval = true;
                        }
                    }
                }
            }

            return retval;

        }
        #endregion

        #region Contacts and KeyRing
        private void contactsKeyRingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            KeyRing keyring = new KeyRing();
            keyring.ShowDialog();

            if (keyring.UserInput != null)
            {

                string[] contactparts;
                char[] delims = { '|' };

                contactparts = keyring.UserInput.Split(delims);
                string user = contactparts[2];
                MessageBox.Show(user, "Selected email address:");
            }
        }

        #endregion
        #region File menu

        private void openWatchFolderInExplorerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (traces)
                et.Trace("openWatchFolderInExplorerToolStripMenuItem_Click to open:", defaultfolder.ToString());
            if (System.IO.Directory.Exists(defaultfolder.ToString()))
            {
                if (traces)
                    et.Trace(indent, "Verified existence of WF, opening:", defaultfolder.ToString());
                System.Diagnostics.Process.Start("explorer.exe", defaultfolder.ToString());
            }
        }
        #endregion
        #region Context menu strip
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (traces) et.Trace("contextMenuStrip1_Opening", "A scan has been requested...performing file scan now...");
            ScanRequested = false;
            if (suppressscan == false)
            {
                suppressscan = false;
                ScanForVulnerableFiles();
                if (FilesAtRisk > 0)
                {
                    this.secureItemsAtRiskToolStripMenuItem.Enabled = true;
                    if (FilesAtRisk == 1)
                        contextMenuStrip1.Items[0].Text = FilesAtRisk.ToString() + " file at risk, click to lock it.";
                    else
                        contextMenuStrip1.Items[0].Text = FilesAtRisk.ToString() + " files at risk, click to lock them.";

                }
                else
                {
                    this.secureItemsAtRiskToolStripMenuItem.Enabled = false;
                    contextMenuStrip1.Items[0].Text = FilesAtRisk.ToString() + " files are at risk.";
                }
            }
        }
        #endregion
        #region IXVETRA change password module
        private bool ChangePassword(string newpwd)
        {
            // essentially do the unlock and re-lock of all files with the new password
            // first record the current state
            bool existingmode = TripleDES;

            // next temporarily set the state to triple des
            TripleDES = true;
            defaultvaultdir.Remove(0, defaultvaultdir.Length);
            defaultworkdir.Remove(0, defaultworkdir.Length);
            defaultfavdir.Remove(0, defaultfavdir.Length);
            defaultvaultdir = Path.Combine(root, "My Vault", "TripleDESVault");
            defaultworkdir = Path.Combine(root, "My Vault", "TripleDESVault", "~work");
            defaultfavdir = Path.Combine(root, "My Vault", "TripleDESVault", "fav");
            // now get list of 3des locked files
            System.Collections.ArrayList lockedfilenamelist = ScanForLockedFiles();

            if (traces)
                et.Trace(indent, "ChangePwdBtn_Click", "back from TripleDES ScanForLockedFiles module call");
            //now process each of them
            System.Collections.IEnumerator myEnumerator = lockedfilenamelist.GetEnumerator();
            int counter = 0;
            string tdwork = Path.Combine(defaultfolder.ToString(), "TripleDES");
            try
            {
                System.IO.Directory.CreateDirectory(tdwork);
            }
            catch (System.ArgumentNullException e)
            {
                if (traces)
                    et.Trace("Changing password", "ArgumentNullException encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() Argument Null Exception creating TripleDES  dir");
                return false;
            }
            catch (System.UnauthorizedAccessException e)
            {
                if (traces)
                    et.Trace("Changing password", "UnauthorizedAccessException encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() Unauthorized Access Exception creating TripleDES  dir");
                return false;
            }
            catch (System.NotSupportedException e)
            {
                if (traces)
                    et.Trace("Changing password", "NotSupportedException encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() Not Supported Exception creating TripleDES  dir");
                return false;
            }
            catch (System.IO.PathTooLongException e)
            {
                if (traces)
                    et.Trace("Changing password", "PathTooLongException encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() Path too long Exception creating TripleDES  dir");
                return false;
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                if (traces)
                    et.Trace("Changing password", "DirectoryNotFoundException encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() Directory Not Found Exception creating TripleDES  dir");
                return false;
            }
            catch (System.IO.IOException e)
            {
                if (traces)
                    et.Trace("Changing password", "IOException encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() IO Exception creating TripleDES  dir");
                return false;
            }
            catch (System.Exception e)
            {
                if (traces)
                    et.Trace("Changing password", "Exception encountered creating TripleDES  dir");
                System.Windows.Forms.MessageBox.Show(e.Message.ToString(), "Changing password() Exception creating TripleDES  dir");
                return false;
            }

            string holdwork = defaultfolder.ToString();

            defaultfolder.Remove(0, defaultfolder.Length);
            defaultfolder.Append(tdwork);
            string CurrentFileName;
            while (myEnumerator.MoveNext())
            {
                //get next file name
                CurrentFileName = lockedfilenamelist[counter++].ToString();
                // process it...
                UnLockAFile(CurrentFileName);
            }
            defaultfolder.Remove(0, defaultfolder.Length);
            defaultfolder.Append(holdwork);

            // next set state to indicate AES
            TripleDES = false;
            defaultvaultdir.Remove(0, defaultvaultdir.Length);
            defaultworkdir.Remove(0, defaultworkdir.Length);
            defaultfavdir.Remove(0, defaultfavdir.Length);
            defaultvaultdir = Path.Combine(root, "My Vault", "AESVault");
            defaultworkdir = Path.Combine(root, "My Vault", "AESVault", "~work");
            defaultfavdir = Path.Combine(root, "My Vault", "AESVault", "fav");

            // get list of AES locked files...
            System.Collections.ArrayList aeslockedfilenamelist = ScanForLockedFiles();
            if (traces)
                et.Trace(indent, "ChangePwdBtn_Click", "back from AES ScanForLockedFiles module call");

            myEnumerator = aeslockedfilenamelist.GetEnumerator();
            counter = 0;
            //now process each of them
            while (myEnumerator.MoveNext())
            {
                //get next file name
                CurrentFileName = aeslockedfilenamelist[counter++].ToString();
                // process it...
                UnLockAFile(CurrentFileName);
            }

            // now reset the state back to existing mode, after this, all operations should be ok
            TripleDES = existingmode;
            if (TripleDES)
            {
                defaultvaultdir.Remove(0, defaultvaultdir.Length);
                defaultworkdir.Remove(0, defaultworkdir.Length);
                defaultfavdir.Remove(0, defaultfavdir.Length);
                defaultvaultdir = Path.Combine(root, "My Vault", "TripleDESVault");
                defaultworkdir = Path.Combine(root, "My Vault", "TripleDESVault", "~work");
                defaultfavdir = Path.Combine(root, "My Vault", "TripleDESVault", "fav");
            }
            else
            {
                defaultvaultdir.Remove(0, defaultvaultdir.Length);
                defaultworkdir.Remove(0, defaultworkdir.Length);
                defaultfavdir.Remove(0, defaultfavdir.Length);
                defaultvaultdir = Path.Combine(root, "My Vault", "AESVault");
                defaultworkdir = Path.Combine(root, "My Vault", "AESVault", "~work");
                defaultfavdir = Path.Combine(root, "My Vault", "AESVault", "fav");
            }
            if (traces)
                et.Trace("ChangePwdBtn_Click", "finished unlocking all files, now changing password...");
            //All files are now unlocked
            //And now set the new password in place
            IXVETRAPassword.Remove(0, IXVETRAPassword.Length);
            IXVETRAPassword.Append(newpwd);

            if (traces)
                et.Trace(indent, "", "new password now in effect for all future operations");

            System.Windows.Forms.MessageBox.Show("If you had files encrypted under both AES and 3DES modes, all of your files are now unprotected in your WatchFolder. TripleDES files will be placed in a TripleDES folder. We recommend you immediately encrypt all of your files. ", "PLEASE READ THIS NOTICE CAREFULLY", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            Microsoft.Win32.RegistryKey keyd = Microsoft.Win32.Registry.CurrentUser;
            Microsoft.Win32.RegistryKey key = keyd.CreateSubKey("Software\\IXVETRA3.0");
            key.SetValue("Password", Encode(IXVETRAPassword.ToString()));
            key.Close();
            return true;
        }

        #endregion

        private void helpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            HelpForm myhelp = new HelpForm();
            myhelp.ShowDialog();
        }

        #region IsNetworkConnected
        private bool IsNetworkConnected()
        {
            bool retval = false;

            //check for connection using a web request

            try
            {
                System.Uri uri = new System.Uri("http://www.microsoft.com");
                System.Net.WebRequest webrequest = System.Net.WebRequest.Create(uri);
                System.Net.WebResponse webresponse = webrequest.GetResponse();
                webresponse.Close();
                webrequest = null;
                retval = true;
                if (traces)
                    et.Trace("IsNetworkConnected successful for", uri.ToString());
            }
            catch (Exception miscex)
            {
                if (traces)
                    et.Trace("IsNetworkConnected Exception error", miscex.Message.ToString());
                retval = false;
            }
            return retval;
        }
        #endregion
        #region Invoke the product key registration and backup
        private bool InsertProductKey(bool traces)

        {
            bool goodregistration = false;
            IXVETRA.Registration registerform = new Registration(true, traces);
            DialogResult retval = registerform.ShowDialog();


            if (retval == DialogResult.OK)
            {
                Microsoft.Win32.RegistryKey keyd = Microsoft.Win32.Registry.CurrentUser;
                Microsoft.Win32.RegistryKey key;
                string pdtkey;

                string signature = registerform.RegCode;
                key = keyd.CreateSubKey("Software\\IXVETRA3.0");
                key.SetValue("ProductKey", Encode(signature));
                if (traces)
                    et.Trace(indent, "Product key stored", signature);
                if (traces)
                    MessageBox.Show(signature, "Product key return value", MessageBoxButtons.OK, MessageBoxIcon.Information);


                pdtkey = signature;
                if (traces)
                    et.Trace(indent, pdtkey, "registry stored values for Product Key");

                Microsoft.Win32.RegistryKey keyd2 = Microsoft.Win32.Registry.CurrentUser;
                Microsoft.Win32.RegistryKey key2 = keyd2.OpenSubKey("Software\\IXVETRA3.0", false);

                object installdtetimeobj;
                string instalddtetime;
                installdtetimeobj = key2.GetValue("InstallDate");
                instalddtetime = "";
                instalddtetime = DateTime.Now.ToString();
                keyd = Microsoft.Win32.Registry.CurrentUser;
                key = keyd.CreateSubKey("Software\\IXVETRA3.0");
                key.SetValue("InstallDate", Encode(instalddtetime));
                if (traces)
                    et.Trace(indent, "Product install date stored", instalddtetime);

                DateTime dte = DateTime.Now;
                System.DateTime datetoinsert;
                string datetm;
                datetoinsert = dte.AddDays(365);

                datetm = datetoinsert.ToString();
                if (traces) et.Trace(indent, "Install DTG:" + instalddtetime, "Expires on:  " + datetoinsert.ToString());

                string expdtetime = datetm;

                keyd = Microsoft.Win32.Registry.CurrentUser;
                key = keyd.CreateSubKey("Software\\IXVETRA3.0");

                key.SetValue("InstallExpiryDate", Encode(expdtetime));

                if (traces)
                    et.Trace(indent, "Product expiration date stored", expdtetime);

                LoadRegSettings();

                goodregistration = true;

            }
            else if (retval == DialogResult.Cancel)
            {
                MessageBox.Show("The product key was not changed.", "Key upgrade or renewal unsuccessful.", MessageBoxButtons.OK, MessageBoxIcon.Warning);


            }

            return goodregistration;
        }
        #endregion
        private void auditLogReviewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AuditFile.ShowLog(traces);
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox aboutinfo = new AboutBox();
            aboutinfo.ShowDialog();
        }

        #region Windows Form Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.secureItemsAtRiskToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.filesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lockedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openWatchFolderInExplorerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.auditLogReviewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.issuesToReportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contactsKeyRingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.HidetoolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.ShowtoolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.sendSecureMessageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.decodeSecuredMessageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.AtRiskTimer = new System.Windows.Forms.Timer(this.components);
            this.PasswordTimer = new System.Windows.Forms.Timer(this.components);
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.contextMenuStrip1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("contextMenuStrip1.BackgroundImage")));
            this.contextMenuStrip1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.contextMenuStrip1.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.secureItemsAtRiskToolStripMenuItem,
            this.filesToolStripMenuItem,
            this.settingsToolStripMenuItem,
            this.issuesToReportToolStripMenuItem,
            this.contactsKeyRingToolStripMenuItem,
            this.toolStripSeparator1,
            this.HidetoolStripMenuItem1,
            this.ShowtoolStripMenuItem1,
            this.toolStripSeparator2,
            this.sendSecureMessageToolStripMenuItem,
            this.decodeSecuredMessageToolStripMenuItem,
            this.toolStripSeparator3,
            this.helpToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(220, 332);
            this.contextMenuStrip1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.MouseRightClickMenu);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // secureItemsAtRiskToolStripMenuItem
            // 
            this.secureItemsAtRiskToolStripMenuItem.Enabled = false;
            this.secureItemsAtRiskToolStripMenuItem.Font = new System.Drawing.Font("Comic Sans MS", 9.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.secureItemsAtRiskToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
            this.secureItemsAtRiskToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("secureItemsAtRiskToolStripMenuItem.Image")));
            this.secureItemsAtRiskToolStripMenuItem.Name = "secureItemsAtRiskToolStripMenuItem";
            this.secureItemsAtRiskToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.secureItemsAtRiskToolStripMenuItem.Text = "Secure Items at Risk";
            this.secureItemsAtRiskToolStripMenuItem.Click += new System.EventHandler(this.secureItemsAtRiskToolStripMenuItem_Click);
            // 
            // filesToolStripMenuItem
            // 
            this.filesToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lockedToolStripMenuItem,
            this.openWatchFolderInExplorerToolStripMenuItem,
            this.auditLogReviewToolStripMenuItem});
            this.filesToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("filesToolStripMenuItem.Image")));
            this.filesToolStripMenuItem.Name = "filesToolStripMenuItem";
            this.filesToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.filesToolStripMenuItem.Text = "Files";
            // 
            // lockedToolStripMenuItem
            // 
            this.lockedToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("lockedToolStripMenuItem.Image")));
            this.lockedToolStripMenuItem.Name = "lockedToolStripMenuItem";
            this.lockedToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.lockedToolStripMenuItem.Text = "Locked in My Vault";
            this.lockedToolStripMenuItem.Click += new System.EventHandler(this.ShowVaultBtn_Click);
            // 
            // openWatchFolderInExplorerToolStripMenuItem
            // 
            this.openWatchFolderInExplorerToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("openWatchFolderInExplorerToolStripMenuItem.Image")));
            this.openWatchFolderInExplorerToolStripMenuItem.Name = "openWatchFolderInExplorerToolStripMenuItem";
            this.openWatchFolderInExplorerToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.openWatchFolderInExplorerToolStripMenuItem.Text = "Open in My WatchFolder";
            this.openWatchFolderInExplorerToolStripMenuItem.Click += new System.EventHandler(this.openWatchFolderInExplorerToolStripMenuItem_Click);
            // 
            // auditLogReviewToolStripMenuItem
            // 
            this.auditLogReviewToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("auditLogReviewToolStripMenuItem.Image")));
            this.auditLogReviewToolStripMenuItem.Name = "auditLogReviewToolStripMenuItem";
            this.auditLogReviewToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.auditLogReviewToolStripMenuItem.Text = "View Session Log";
            this.auditLogReviewToolStripMenuItem.Click += new System.EventHandler(this.auditLogReviewToolStripMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("settingsToolStripMenuItem.Image")));
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.settingsToolStripMenuItem.Text = "IXVETRA Configuration";
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // issuesToReportToolStripMenuItem
            // 
            this.issuesToReportToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("issuesToReportToolStripMenuItem.Image")));
            this.issuesToReportToolStripMenuItem.Name = "issuesToReportToolStripMenuItem";
            this.issuesToReportToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.issuesToReportToolStripMenuItem.Text = "Report a problem";
            this.issuesToReportToolStripMenuItem.Click += new System.EventHandler(this.issuesToReportToolStripMenuItem_Click);
            // 
            // contactsKeyRingToolStripMenuItem
            // 
            this.contactsKeyRingToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("contactsKeyRingToolStripMenuItem.Image")));
            this.contactsKeyRingToolStripMenuItem.Name = "contactsKeyRingToolStripMenuItem";
            this.contactsKeyRingToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.contactsKeyRingToolStripMenuItem.Text = "Messaging Contacts";
            this.contactsKeyRingToolStripMenuItem.Click += new System.EventHandler(this.contactsKeyRingToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(216, 6);
            // 
            // HidetoolStripMenuItem1
            // 
            this.HidetoolStripMenuItem1.Image = ((System.Drawing.Image)(resources.GetObject("HidetoolStripMenuItem1.Image")));
            this.HidetoolStripMenuItem1.Name = "HidetoolStripMenuItem1";
            this.HidetoolStripMenuItem1.Size = new System.Drawing.Size(219, 24);
            this.HidetoolStripMenuItem1.Text = "Hide My Vault";
            this.HidetoolStripMenuItem1.Click += new System.EventHandler(this.HidetoolStripMenuItem1_Click);
            // 
            // ShowtoolStripMenuItem1
            // 
            this.ShowtoolStripMenuItem1.Image = ((System.Drawing.Image)(resources.GetObject("ShowtoolStripMenuItem1.Image")));
            this.ShowtoolStripMenuItem1.Name = "ShowtoolStripMenuItem1";
            this.ShowtoolStripMenuItem1.Size = new System.Drawing.Size(219, 24);
            this.ShowtoolStripMenuItem1.Text = "Show My Vault";
            this.ShowtoolStripMenuItem1.Click += new System.EventHandler(this.ShowtoolStripMenuItem1_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(216, 6);
            // 
            // sendSecureMessageToolStripMenuItem
            // 
            this.sendSecureMessageToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("sendSecureMessageToolStripMenuItem.Image")));
            this.sendSecureMessageToolStripMenuItem.Name = "sendSecureMessageToolStripMenuItem";
            this.sendSecureMessageToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.sendSecureMessageToolStripMenuItem.Text = "Send a Secure Message";
            this.sendSecureMessageToolStripMenuItem.Click += new System.EventHandler(this.sendSecureMessageToolStripMenuItem_Click);
            // 
            // decodeSecuredMessageToolStripMenuItem
            // 
            this.decodeSecuredMessageToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("decodeSecuredMessageToolStripMenuItem.Image")));
            this.decodeSecuredMessageToolStripMenuItem.Name = "decodeSecuredMessageToolStripMenuItem";
            this.decodeSecuredMessageToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.decodeSecuredMessageToolStripMenuItem.Text = "Decode a Secured Message";
            this.decodeSecuredMessageToolStripMenuItem.Click += new System.EventHandler(this.decodeSecuredMessageToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(216, 6);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("helpToolStripMenuItem.Image")));
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.helpToolStripMenuItem.Text = "Help";
            this.helpToolStripMenuItem.Click += new System.EventHandler(this.helpToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("exitToolStripMenuItem.Image")));
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitTSMI_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipText = "Click here to restore IXVETRA to your desktop";
            this.notifyIcon1.BalloonTipTitle = "DataVault v3.0";
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "IXVETRA V3";
            this.notifyIcon1.Visible = true;
            // 
            // AtRiskTimer
            // 
            this.AtRiskTimer.Enabled = true;
            this.AtRiskTimer.Interval = 30000;
            this.AtRiskTimer.Tick += new System.EventHandler(this.AtRiskTimer_Tick);
            // 
            // PasswordTimer
            // 
            this.PasswordTimer.Enabled = true;
            this.PasswordTimer.Interval = 60000;
            this.PasswordTimer.Tick += new System.EventHandler(this.PasswordTimer_Tick);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("aboutToolStripMenuItem.Image")));
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(219, 24);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // Form1
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.BackgroundImage = global::IXVETRA.Properties.Resources.custom_shape;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(132, 130);
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.ControlBox = false;
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(500, 500);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.MouseRightClickMenu);
            this.MouseEnter += new System.EventHandler(this.Form1_MouseEnter);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

    }
}
