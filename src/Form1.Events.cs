using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Microsoft.Win32;

namespace IXVETRA
{
	/// <summary>
	/// This is the main windows form for IXVETRA.
	/// 
	/// This class manages the watch folder, the protection of watched files,
	/// the program settings and the secure messaging features.
	/// </summary>
	/// 

	public partial class Form1 : System.Windows.Forms.Form
	{
		///<summary>
		/// idle timer that expires after a predetermined amount of minutes since last use.
		/// when expired, PasswordTimer_Tick is the event handler that sets a global flag.
		///</summary>
		private void PasswordTimer_Tick(object Sender, EventArgs e)
		{
			if (traces)
				et.Trace("PasswordTimer_Tick", "Password timer expired.");
			// This flag is only ever set here. The decode-message handler checks it and asks for
			// the password again while it is true.
			PasswordExpired = true;
		}

		/// <summary>
		/// This method works to lock all unencrypted documents in the
		/// string array provided.  It works on all non-empty incoming strings.
		///
		/// To do this, it loops through the contents of the string
		/// array provided and calls LockAFile for each entry.
		/// Entries selected in the Favorites list are removed from the
		/// watch list instead of being locked.
		/// </summary>
		///
		private void LockAllFiles(string[] unprotectedfiles)
		{
			// get param here
			password = this.IXVETRAPassword.ToString();

			// sets up a container to retain the results list
			ArrayList failedarrayList = new ArrayList(100);

			// debugger
			if (traces) et.Trace("LockAllFiles", "Entering foreach loop");

			// handles single or multiple occurrences by default
			foreach (string filelinefrom in unprotectedfiles)
			{
				// Null entries are skipped, so a partly filled array can be passed in. Empty
				// strings are not skipped and go on to GetVaultFolder and LockAFile.
				if (filelinefrom == null)
					continue;
				// The current path is kept in the unencryptedfilename field, so each pass through
				// the loop overwrites it.
				unencryptedfilename = filelinefrom;
				// Only entries selected in FavoritesList are skipped. An entry listed there but
				// not selected is locked like any other.
				if (!FavoritesList.SelectedItems.Contains(unencryptedfilename))
				{
					int retval1 = 0;
					bool retvalb;
					if (traces) et.Trace("LockAllFiles", "calling GetVaultFolder() module...");
					// GetVaultFolder is called for every entry before LockAFile is attempted on
					// it.
					retval1 = GetVaultFolder(unencryptedfilename);
					if (traces) et.Trace("LockAllFiles", "back from GetVaultFolder() call, calling LockAFile() next...");
					retvalb = LockAFile(unencryptedfilename);
					if (retvalb)
					{
						if (traces) et.Trace("LockAllFiles, locked:", unencryptedfilename);
					}
					else
					{
						if (traces) et.Trace("LockAllFiles, failed to lock:", unencryptedfilename);

						if (filelinefrom != null)
							failedarrayList.Add(filelinefrom);

						if (debugflag)
							MessageBox.Show(unencryptedfilename,
								"Failed to protect file.");
					}
				}
				else
				{
					if (traces) et.Trace("LockAllFiles - this one is in Favorites List:", unencryptedfilename.ToString());
					// A favorite is taken off the watch list instead of being locked, so it does
					// not come back as a watched entry.
					MainWatchList.Items.Remove(filelinefrom);
				}
			}

			// debugger
			if (traces) et.Trace("LockAllFiles", "exiting foreach loop");
		}

		/// <summary>
		/// This method is provided to notify the user of the
		/// vulnerable files in the WatchFolder.
		/// </summary>
		private void AtRiskTimer_Tick(object Sender, EventArgs e)
		{
			if (traces) et.Trace("AtRiskTimer_Tick", "Nag-ware timer expired so calling DoAtRisk module");
			DoAtRisk(Sender, e);
		}

		/// <summary>
		/// This method calls the AtRisk form to notify
		/// the user of vulnerable files located in the 
		/// WatchFolder.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DoAtRisk(object sender, EventArgs e)
		{
			if (traces) et.Trace("DoAtRisk", "Nag user about risks...");

			// No dialog is shown unless the last scan left FilesAtRisk non-zero.
			if (FilesAtRisk != 0)
			{
				// display the file scan results
				if (traces) et.Trace(indent, "DoAtRisk",
								"There are one or more files at risk in WF...");
				try
				{
					if (traces) et.Trace(indent, "DoAtRisk",
									"Calling AtRisk display form...");
					// ShowDialog is modal, so the timer tick does not return until the user closes
					// the form. Exceptions from creating or showing the form are only traced.
					AtRisk atriskform = new AtRisk();
					atriskform.ShowDialog();
				}
				catch (System.InvalidOperationException ioe)
				{
					if (traces)
						et.Trace("DoAtRisk InvalidOperationException", ioe.Message.ToString());
				}
				catch (System.ArgumentException ae)
				{
					if (traces)
						et.Trace("DoAtRisk ArgumentException", ae.Message.ToString());
				}
			}
			else
			{
				//ok - no files have been found unprotected in this folder
				if (traces) et.Trace(indent, "DoAtRisk",
								"No files detected at risk at the moment...");
			}
			if (traces) et.Trace(indent, "DoAtRisk",
							"leaving module...");
		}

		/// <summary>
		/// FSW Event Handler for changes made to files in the WatchFolder.
		///  
		/// Enforces policy watched file types per checkbox selected, notifies
		/// the user if vulnerable files are subject to change.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnChanged(object source, FileSystemEventArgs e)
		{
			if (traces) et.Trace("OnChanged event detection for: ",
							e.FullPath);

			int period_marker = 0,
				searchstart = 0;

			string ckbxcurrent = ckbxstatus.ToString(),
				filename;
			bool add2results = false;

			filename = e.FullPath;  //store the filename

			// are we being click-spammed with duplicates?
			if (HasBeenNotified.Contains(e.FullPath.ToString()))
			{
				// do nothing - already have a msg about this file change
				return;
			}
			else
			{
				// add it to the notification list to prevent repeats - store as string
				HasBeenNotified.Add(e.FullPath.ToString());
				if (traces) et.Trace(indent, "Change (other than rename or delete) event detection for file ",
								e.FullPath);

				if (debugflag)
					MessageBox.Show(filename, "is the name of the document detected by OnChange event.");

				// step 1:
				// check for vulnerable file types to avoid spurrious responses to non-vulnerable changes, separated for readability
				if (filename.Contains("."))
				{
					// This loop leaves period_marker on the last '.' in the full path. For
					// example, "report.final.docx" gives ".docx".
					while ((filename.IndexOf(".", searchstart)) != -1)
					{
						period_marker = filename.IndexOf(".", searchstart);
						searchstart = period_marker + 1;
					}
					string filetype = null;
					// The extension keeps its leading dot and runs to the end of the string. Any
					// category string it is matched against must therefore hold the dotted form.
					filetype = filename.Substring(period_marker, (filename.Length - period_marker));

					// The extension is upper-cased before matching. It only matches category
					// strings that hold the extension in upper case.
					string ftype = filetype.ToUpper();

					if (debugflag)
						MessageBox.Show(ftype, "Document extension detected with OnChange event.");

					if (debugflag)
						MessageBox.Show(ckbxcurrent, ftype + ": Checkbox bit status in OnChange event.");

					//now check each checkbox bit to see if the file is protected
					if (ckbxcurrent.Substring(0, 1) == "1")
						if (this.worddocfilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(1, 1) == "1")
						if (this.spreadsheetstring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(2, 1) == "1")
						if (this.presentationstring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(3, 1) == "1")
						if (this.textfilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(4, 1) == "1")
						if (this.mediafilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(5, 1) == "1")
						if (this.databasefilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(6, 1) == "1")
						if (this.webpagefilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(7, 1) == "1")
						if (this.cadfilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(8, 1) == "1")
						if (this.archivefilestring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(9, 1) == "1")
						if (this.sourceandscriptstring.Contains(ftype)) add2results = true;
					if (ckbxcurrent.Substring(10, 1) == "1")
						if (this.commonfilestring.Contains(ftype)) add2results = true;

					if (add2results)
					{
						string results = GetShortFileName(e.FullPath) +
							", type: " + filetype + ", watched by policy in effect is " + add2results;
						if (traces) et.Trace(indent, "OnChanged ", results);
						// This opens a modal notice, so the handler waits here until the user
						// closes it.
						DoChangeNotice(e.Name.ToString());

						// set this to allow a scan to be called from above
						ScanRequested = true;

						// debugging show
						if (debugflag)
							MessageBox.Show(results,
								"A watched file has changed.",
								MessageBoxButtons.OK,
								MessageBoxIcon.Exclamation);
					}
					else
					{
						// A .CRY extension that is not in any enabled category is traced as the
						// end of an encryption, not as an unwatched change.
						if (ftype.Equals(".CRY"))
						{
							if (traces) et.Trace(indent, "OnChanged", "Encryption completed.");
						}
						else
						{
							string results = e.Name + ", type: " + ftype +
								", watched by policy in effect is " + add2results;
							if (traces) et.Trace(indent, "OnChanged", results);
						}
					}
				}
				else
				{
					string results = GetShortFileName(e.FullPath) +
						"is either a folder or a filename without an extension: " + e.ChangeType;
					if (traces) et.Trace(indent, "OnChanged", results);
				}
			}
		}

		/// <summary>
		/// FSW notification of file rename.  This event handler requests a scan
		/// for policy-based changes and unregisters the old path that was renamed.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnRenamed(object source, RenamedEventArgs e)
		{
			if (traces) et.Trace("OnRenamed event detection: ",
							e.FullPath.ToString());

			string results = "File renaming detected: " + e.Name + "was named: " + e.OldFullPath.ToString();

			if (debugflag)
				MessageBox.Show(results, "A File RENAME event has been detected");

			// remove the old path from the notifications
			if (e.ChangeType == WatcherChangeTypes.Renamed)
			{
				if (traces) et.Trace(indent, "Removing old name of file from Notification List:",
								e.OldFullPath.ToString());

				// Only the old path is removed, so the next change at that path notifies again.
				// The new name is not added to the list here.
				HasBeenNotified.Remove(e.OldFullPath.ToString());
			}

			// request for a scan that will check the policy for vulnerable files, unless suppressed
			if (!this.suppressscan && NotInScan)
				ScanForVulnerableFiles();
			return;
		}

		/// <summary>
		/// FSW notification of file delete - request scan for vulnerable files.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnDeleted(object source, FileSystemEventArgs e)
		{
			if (traces) et.Trace("OnDeleted event detection: ",
							e.FullPath.ToString());

			string results = "File delete detected: " + e.Name;
			if (debugflag)
				MessageBox.Show(results, "A File Delete event has been detected");

			// only act on actual file deletions
			if (e.ChangeType == WatcherChangeTypes.Deleted)
			{
				// to prevent a deleted file from continuing to show in the notification list
				if (traces) et.Trace(indent, "Removing deleted file from Notification List:",
								e.FullPath.ToString());

				// Removing the path means a new file created later under the same name can raise a
				// change notice again.
				HasBeenNotified.Remove(e.FullPath.ToString());

				// flag the scan request
				ScanRequested = true;
			}
			
            // performs the scan for vulnerable files after a deletion
            if (ScanRequested)
            {
                if (traces) et.Trace(indent, "OnDeleted", "A scan has been requested...performing file scan now...");

                // The flag is cleared before the suppress and in-scan checks. If either check
                // blocks the scan, the request is dropped rather than kept.
                ScanRequested = false;

                // scan unless suppressed
                if (!this.suppressscan && NotInScan)
                {
                    ScanForVulnerableFiles();
                }
            }
            return;
        }

		/// <summary>
		///  FSW notification of file creation - request scan for vulnerable files.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnCreated(object source, FileSystemEventArgs e)
		{
			if (traces) et.Trace("OnCreated event detection: ",
							e.FullPath.ToString());

			string results = "File create detected: " + e.Name;
			if (debugflag)
				MessageBox.Show(results, "A File create event has been detected");

			// only act on actual file creation
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				// add the created file to the notification list
				if (traces) et.Trace(indent, "Adding created file to Notification List:",
								e.FullPath.ToString());

				// Adding the new path here means OnChanged ignores change events for this file
				// until it is renamed or deleted.
				HasBeenNotified.Add(e.FullPath.ToString());

				// flag the scan request
				ScanRequested = true;
			}

			// performs the scan for vulnerable files after a file addition
			if (ScanRequested)
			{
				if (traces) et.Trace(indent, "OnCreated", "A scan has been requested...performing file scan now...");

				// As in OnDeleted, the request is cleared even when the scan below is skipped.
				ScanRequested = false;
				
				// scan unless suppressed
				if(!this.suppressscan && NotInScan)
					ScanForVulnerableFiles();
			}
			return;
		}

		/// <summary>
		/// DoChangeNotice calls the ChangeNotice form code to notify
		/// the user of a change to a watched file.
		/// </summary>
		/// <param name="file"></param>
		private void DoChangeNotice(string file)
		{
			if (traces) et.Trace("DoChangeNotice", "a file has changed...");

			try
			{
				ChangeNotice changenoticeform = new ChangeNotice(file);
				// ShowDialog is modal. Errors from creating or showing the form are only traced,
				// so the caller always carries on.
				changenoticeform.ShowDialog();
			}
			catch (System.InvalidOperationException ioe)
			{
				if (traces)
					et.Trace("DoChangeNotice InvalidOperationException", ioe.Message.ToString());
			}
			catch (System.ArgumentException ae)
			{
				if (traces)
					et.Trace("DoChangeNotice ArgumentException", ae.Message.ToString());
			}
		}

		/// <summary>
		/// This method loads the registry values of 
		/// IXVETRA installation-specific settings.
		/// 
		/// Specifically loaded are:
		/// 
		/// 1) The PIN code and the encryption password.
		/// 2) The product key, encryption mode, install and expiration dates.
		/// 3) The email settings
		/// 4) The NDDF policy settings.
		/// 5) The NDDF custom string values
		/// 6) The remaining program options.
		///
		/// </summary>
		private void LoadRegSettings()
		{
			if (traces) et.Trace("LoadRegSettings", "module entry");

			// PIN code
			RegistryKey key = Registry.CurrentUser;
			// OpenSubKey returns null when the key does not exist. Every block below that calls
			// GetValue on the result therefore needs the application key to be present already.
			RegistryKey subkey = key.OpenSubKey("Software\\IXVETRA3.0", false);
			object PinRegValue = subkey.GetValue("PIN");
			if (traces) et.Trace(indent, "********",
							"PIN was retrieved OK");
			// Each value is cast to string before decoding. A value stored in the registry as a
			// non-string type would throw InvalidCastException.
			this.PinCode = Decode((string)PinRegValue);

			// password
			RegistryKey key1 = Registry.CurrentUser;
			RegistryKey subkey1 = key1.OpenSubKey("Software\\IXVETRA3.0", false);
			object passwordregvalue = subkey1.GetValue("Password");
			this.password = Decode((string)passwordregvalue);
			// The password is held both in the password field and in the IXVETRAPassword buffer.
			// The buffer is cleared first so the old value is replaced, not appended to.
			this.IXVETRAPassword.Remove(0, this.IXVETRAPassword.Length);
			this.IXVETRAPassword.Append(password);
			if (traces) et.Trace(indent, "********",
							"Password was retrieved OK");

			// productkey
			RegistryKey key2 = Registry.CurrentUser;
			RegistryKey subkey2 = key2.OpenSubKey("Software\\IXVETRA3.0", false);
			object productkeyvalue = subkey2.GetValue("ProductKey");
			this.productkey = Decode((string)productkeyvalue);
			if (traces) et.Trace(indent, this.productkey,
							"is the product key obtained from the registry");

			// EDITION
			// provided for personal, business, and corporate editions using different pkeys...
			string wk = this.productkey.Substring(18, 2);
			int wk1 = Convert.ToInt16(wk);

			// The edition value is only traced here. No field is set from it.
			switch (wk1)
			{
				case 7:
					if (traces) et.Trace(indent, this.productkey, "is used for TRIAL or UNREGISTERED VERSION");
					break;
				case 8:
					if (traces) et.Trace(indent, this.productkey, "is used for PERSONAL VERSION");
					break;
				case 9:
					if (traces) et.Trace(indent, this.productkey, "is used for ENTERPRISE VERSION");
					break;
				default:
					if (traces) et.Trace(indent, this.productkey, "is BAD OR TAMPERED WITH");
					break;
			}

			// EncMode
			RegistryKey key3 = Registry.CurrentUser;
			RegistryKey subkey3 = key3.OpenSubKey("Software\\IXVETRA3.0", false);
			object EncModeregvalue = subkey3.GetValue("EncMode");

			string encmode = Decode((string)EncModeregvalue);
			if (traces) et.Trace(indent, encmode,
							"selected encryption mode chosen");

			// Only the exact string "AES" selects AES. Any other value, including a missing one,
			// selects TripleDES.
			if (encmode == "AES")
			{
				this.TripleDES = false;
			}
			else
			{
				this.TripleDES = true;
			}

			// Set the WorkDir to the appropriate one location
			if(TripleDES)
				Directory.SetCurrentDirectory(this.defaultTripleDESworkdir);
			else
				Directory.SetCurrentDirectory(this.defaultworkdir);

			//InstallDate
			RegistryKey key4 = Registry.CurrentUser;
			RegistryKey subkey4 = key4.OpenSubKey("Software\\IXVETRA3.0", false);
			object installdateregvalue = subkey4.GetValue("InstallDate");

			//patch added for upgraded versions to avoid exceptions on legacy IXVETRA3.0 versions
			string ts = "";
			// When no install date is stored, today becomes the install date and the expiry is set
			// 365 days later. Both are written as DateTime.ToString text in the current culture's
			// format.
			if (installdateregvalue == null)
			{
				string todaystring = DateTime.Now.ToString();

				//set this in the registry.  RegistryPermission required.
				RegistryKey key5 = Registry.CurrentUser;
				RegistryKey subkey5 = key5.CreateSubKey("Software\\IXVETRA3.0");
				// CreateSubKey opens the key for writing; the read-only handles opened above
				// cannot set values.
				subkey5.SetValue("InstallDate", Encode(todaystring));
				this.installdate = todaystring;
				if (traces) et.Trace(indent, "Product install date stored", todaystring);

				// patch to set legacy expiration date based on today's date stored as Install Date
				DateTime ddtt1 = DateTime.Now;
				DateTime newdt = ddtt1.AddDays(365);
				String ts1 = newdt.ToString();

				if (traces)
					et.Trace(indent, "Install DTG:" + todaystring, "Expires on:  " +
						newdt.ToString());

				string expro1string = ts1;

				//set this in the registry.  RegistryPermission required.
				subkey5 = key5.CreateSubKey("Software\\IXVETRA3.0");
				subkey5.SetValue("InstallExpiryDate", Encode(expro1string));
				this.LicenseExpirationDate = expro1string;
				if (traces) et.Trace(indent, "Product expiration date stored", expro1string);
			}
			else
			{
				ts = Decode((string)installdateregvalue);

				this.installdate = ts;
				if (traces) et.Trace(indent, ts, "Install Date read from registry");

				// read the stored expiration date
				RegistryKey key5 = Registry.CurrentUser;
				RegistryKey subkey5 = key5.OpenSubKey("Software\\IXVETRA3.0", false);
				// When an install date exists, the expiry value is read without a null check on
				// the raw value.
				object instexpregvalue = subkey5.GetValue("InstallExpiryDate");
				string expairy1 = Decode((string)instexpregvalue);

				this.LicenseExpirationDate = expairy1;
			}

			//emailAddr
			RegistryKey key6 = Registry.CurrentUser;
			RegistryKey subkey6 = key6.OpenSubKey("Software\\IXVETRA3.0", false);
			object emailregvalue = subkey6.GetValue("EmailAddr");
			this.emailAddress = Decode((string)emailregvalue);
			if (traces) et.Trace(indent, this.emailAddress,
							"Email address from registry");

			//emailPwd
			RegistryKey key7 = Registry.CurrentUser;
			RegistryKey subkey7 = key7.OpenSubKey("Software\\IXVETRA3.0", false);
			object pwdregvalue = subkey7.GetValue("EmailPwd");
			this.emailPwd = Decode((string)pwdregvalue);
			if (traces) et.Trace(indent, "********",
							"Email password from registry");

			// CcEmailAddr
			RegistryKey key8 = Registry.CurrentUser;
			RegistryKey subkey8 = key8.OpenSubKey("Software\\IXVETRA3.0", false);
			object ccregvalue = subkey8.GetValue("ccTo");
			this.ccAddress = Decode((string)ccregvalue);
			// "none provided" is the stored marker for "no cc address" and becomes an empty string
			// in memory.
			if (this.ccAddress == "none provided") this.ccAddress = "";
			if (traces) et.Trace(indent, this.ccAddress,
							"ccAddress from registry");

			//smtpbox
			RegistryKey key9 = Registry.CurrentUser;
			RegistryKey subkey9 = key9.OpenSubKey("Software\\IXVETRA3.0", false);
			object smtpbregvalue = subkey9.GetValue("SMTPserver");
			this.smtpbox = Decode((string)smtpbregvalue);
			if (traces) et.Trace(indent, this.smtpbox,
							"SMTP server name from registry");

			//smtpport
			RegistryKey key10 = Registry.CurrentUser;
			RegistryKey subkey10 = key10.OpenSubKey("Software\\IXVETRA3.0", false);
			object smtpportregvalue = subkey10.GetValue("SMTPport");
			this.smtpport = Decode((string)smtpportregvalue);
			if (traces) et.Trace(indent, this.smtpport,
							"SMTP port value from registry");

			// SSL
			RegistryKey key11 = Registry.CurrentUser;
			RegistryKey subkey11 = key11.OpenSubKey("Software\\IXVETRA3.0", false);
			object sslregvalue = subkey11.GetValue("SSL");
			string sslval = Decode((string)sslregvalue);
			if (traces) et.Trace(indent, sslval,
							"was registry SSL setting");
			if (sslval == "True")
			{
				this.SSLValue = true;
				this.SSLstringValue = "True";
			}
			else
			{
				this.SSLValue = false;
				this.SSLstringValue = "False";
			}
			
			// The settings are joined with '|' in this fixed order: address, cc, server, port,
			// password, SSL. A '|' inside any value would shift the fields for anything that
			// splits this string.
			this.emailSettings = this.emailAddress + "|" + this.ccAddress + "|" + this.smtpbox + "|" + 				this.smtpport + "|" + this.emailPwd + "|" + this.SSLstringValue;
			if (traces)
				et.Trace(indent, this.emailAddress + "|" + this.ccAddress + "|" + this.smtpbox + "|" +
					this.smtpport + "|********|" + this.SSLstringValue,
					"are the email settings used.");

			// policy - bit encoded checkbox status string
			RegistryKey key12 = Registry.CurrentUser;
			RegistryKey subkey12 = key12.OpenSubKey("Software\\IXVETRA3.0", false);
			object policyregvalue = subkey12.GetValue("Policy");
			string curvalstring = Decode((string)policyregvalue);
			if (traces) et.Trace(indent, curvalstring,
							"doc_policy from registry");

			this.ckbxstatus.Remove(0, this.ckbxstatus.Length);
			// If no policy is stored, the default enables the first four categories. A stored
			// string shorter than 11 characters would make OnChanged throw.
			if (curvalstring == null) this.ckbxstatus.Append("11110000000");
			else this.ckbxstatus.Append(curvalstring);
			if (traces) et.Trace(indent, this.ckbxstatus.ToString(),
							"checkbox status string from registry");

			//custom strings
			RegistryKey key13 = Registry.CurrentUser;
			RegistryKey subkey13 = key13.OpenSubKey("Software\\IXVETRA3.0", false);
			object customregvalue = subkey13.GetValue("CustomStrings");
			string customstringvalue = (string)customregvalue;

			// When CustomStrings is absent, UserCustomString keeps whatever it held before this
			// call.
			if (customstringvalue != null)
			{
				customstringvalue = Decode(customstringvalue);
				if (traces) et.Trace(indent, customstringvalue,
								"registry stored values for CustomStrings ");
				this.UserCustomString.Remove(0, this.UserCustomString.Length);
				this.UserCustomString.Append(customstringvalue);
				if (traces) et.Trace(indent, this.UserCustomString.ToString(),
								"custom string value from registry");
			}
			else
			{
				if (traces) et.Trace(indent, "Custom string value",
								"was null when from registry");
			}

			//audit retention
			RegistryKey key14 = Registry.CurrentUser;
			RegistryKey subkey14 = key14.OpenSubKey("Software\\IXVETRA3.0", false);
			object auditregvalue = subkey14.GetValue("AuditRetention");
			// From here on, several settings are read raw, without Decode. Each one is compared
			// against its literal text.
			string auditretn = (string)auditregvalue;
			if (traces) et.Trace(indent, auditretn,
							"Audit Retention setting from registry");

			// The retention is "three" for 3 or "ten" for 10. Anything else, including a missing
			// value, gives 30.
			switch (auditretn)
			{
				case "three":
					this.AuditPurge = 3;
					break;
				case "ten":
					this.AuditPurge = 10;
					break;
				default:
					this.AuditPurge = 30;
					break;
			}

			//autolock
			RegistryKey key15 = Registry.CurrentUser;
			RegistryKey subkey15 = key15.OpenSubKey("Software\\IXVETRA3.0", false);
			object autolockregvalue = subkey15.GetValue("AutoLock");
			string autolock = (string)autolockregvalue;
			if (traces) et.Trace(indent, autolock,
							"AutoLock setting from registry");

			switch (autolock)
			{
				case "True":
					this.AutoLock = true;
					break;
				default:
					this.AutoLock = false;
					break;
			}

			//defaultfolder
			RegistryKey key16 = Registry.CurrentUser;
			RegistryKey subkey16 = key16.OpenSubKey("Software\\IXVETRA3.0", false);
			object dfregvalue = subkey16.GetValue("DefaultFolder");
			string df = Decode((string)dfregvalue);
			// An empty or missing folder falls back to "My Vault\My WatchFolder" under root.
			if (string.IsNullOrEmpty(df)) df = Path.Combine(root, "My Vault", "My WatchFolder");

			if (traces) et.Trace(indent, df,
							"DefaultFolder setting from registry");
			// clean this string out and update it 
			this.defaultfolder.Remove(0, this.defaultfolder.Length);
			this.defaultfolder.Append(df);

			//create vault dirs
			RegistryKey key17 = Registry.CurrentUser;
			RegistryKey subkey17 = key17.OpenSubKey("Software\\IXVETRA3.0", false);
			object cvdsregvalue = subkey17.GetValue("CVDS");
			string cvds = (string)cvdsregvalue;
			if (traces) et.Trace(indent, cvds,
							"CVDS setting from registry");

			switch (cvds)
			{
				case "True":
					this.CreateVaultDirStructure = true;
					break;
				default:
					this.CreateVaultDirStructure = false;
					break;
			}

			//password timeout
			RegistryKey key18 = Registry.CurrentUser;
			RegistryKey subkey18 = key18.OpenSubKey("Software\\IXVETRA3.0", false);
			object timeoutregvalue = subkey18.GetValue("PasswordTimeout");
			string pwdto = (string)timeoutregvalue;
			if (traces) et.Trace(indent, pwdto,
							"Password Timeout setting from registry");

			// The timeout is "five" for 5 or "ten" for 10. Anything else gives 15 minutes.
			if (pwdto == "five") this.PasswordTimerInterval = 5;
			else if (pwdto == "ten") this.PasswordTimerInterval = 10;
			else this.PasswordTimerInterval = 15;

			//PIN for Message
			RegistryKey key19 = Registry.CurrentUser;
			RegistryKey subkey19 = key19.OpenSubKey("Software\\IXVETRA3.0", false);
			object pin4msgsregvalue = subkey19.GetValue("PIN4Msgs");
			string ckbxpin = (string)pin4msgsregvalue;
			if (string.IsNullOrEmpty(ckbxpin)) ckbxpin = "False";

			switch (ckbxpin)
			{
				case "True":
					this.PIN4Msgs = true;
					break;
				default:
					this.PIN4Msgs = false;
					break;
			}

			//PromptOnDrop
			RegistryKey key20 = Registry.CurrentUser;
			RegistryKey subkey20 = key20.OpenSubKey("Software\\IXVETRA3.0", false);
			object promptregvalue = subkey20.GetValue("PromptOnDrop");
			string promptonvalue = (string)promptregvalue;
			// A missing value defaults to prompting, unlike the other on/off settings, which
			// default to off.
			if (string.IsNullOrEmpty(promptonvalue)) promptonvalue = "True"; // default to true if not found...

			switch (promptonvalue)
			{
				case "True":
					this.PromptOnDrop = true;
					break;
				default:
					this.PromptOnDrop = false;
					break;
			}

			//MailAuditLogs
			RegistryKey key21 = Registry.CurrentUser;
			RegistryKey subkey21 = key21.OpenSubKey("Software\\IXVETRA3.0", false);
			object mailregvalue = subkey21.GetValue("MailAuditLogs");
			string mailvalue = (string)mailregvalue;
			if (string.IsNullOrEmpty(mailvalue)) mailvalue = "True";

			//RunOnStartup
			RegistryKey key22 = Registry.CurrentUser;
			RegistryKey subkey22 = key22.OpenSubKey("Software\\IXVETRA3.0", false);
			object runregvalue = subkey22.GetValue("RunOnStartup");
			string runonstartupvalue = (string)runregvalue;

			if (string.IsNullOrEmpty(runonstartupvalue)) runonstartupvalue = "False";

			switch (runonstartupvalue)
			{
				case "True":
					this.RunOnStartup = true;
					break;
				default:
					this.RunOnStartup = false;
					break;
			}

			// The Run entry is rewritten on every load, so it always follows the stored setting
			// and the current executable path.
			if (RunOnStartup)
			{
				RegistryKey key25 = Registry.CurrentUser;
				RegistryKey subkey25 = key25.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
				subkey25.SetValue("IXVETRA3.0", Application.ExecutablePath.ToString());
				if (traces)
					et.Trace(indent, "Set IXVETRA3.0 to run on startup", Application.ExecutablePath.ToString());
			}
			else
			{
				RegistryKey key23 = Registry.CurrentUser;
				RegistryKey subkey23 = key23.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
				// Passing false means a missing Run value does not throw.
				subkey23.DeleteValue("IXVETRA3.0", false);
				if (traces)
					et.Trace(indent, "Set IXVETRA3.0 NOT to run on startup", Application.ExecutablePath.ToString());
			}

			// last window position is stored as a comma-separated pair or nothing
			RegistryKey key24 = Registry.CurrentUser;
			RegistryKey subkey24 = key24.OpenSubKey("Software\\IXVETRA3.0", false);
			object lastxyregvalue = subkey24.GetValue("LastXY");
			string lastxyvalue = (string)lastxyregvalue;

			if (string.IsNullOrEmpty(lastxyvalue))
			{
				if (traces)
					et.Trace(indent, lastxyvalue, "Last X,Y setting from registry not found");
			}
			else
			{
				if (traces)
					et.Trace(indent, lastxyvalue, "Last X,Y setting from registry");

				// The stored pair is "top,left", so the first number goes to Top. For example,
				// "120,340" gives Top 120 and Left 340. A value with no comma throws
				// IndexOutOfRangeException. Each part must fit in Int16 and be numeric.
				string[] lastxy = lastxyvalue.Split(',');
				this.Top = Convert.ToInt16(lastxy[0]);
				this.Left = Convert.ToInt16(lastxy[1]);
			}


			// SET TimerInterval based on selection from last PasswordTimerInterval stored
			this.AtRiskTimer.Interval = this.PasswordTimer.Interval = this.PasswordTimerInterval * 60 * 1000;
		}

		/// <summary>
		/// Checks the PIN if required and the email settings, then shows the
		/// send secure message form.
		/// </summary>
		private void sendSecureMessageToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// check pin if applicable
			if (this.PIN4Msgs)
			{
				PIN pinform = new PIN();
				DialogResult pinformresult = pinform.ShowDialog();
				// Closing or cancelling the PIN form counts as a failed PIN, the same as a wrong
				// code.
				if (pinformresult == DialogResult.OK)
				{
					string input = pinform.PINcode;
					if (input == this.PinCode)
					{
						if (this.traces) MessageBox.Show("Your PIN code was accepted.", "Pin Validated OK",
										MessageBoxButtons.OK, MessageBoxIcon.Information);

						this.AuditFile.MakeAuditEntry("SEND SECURE MESSAGE", "Correct PIN code was provided",
							"SUCCESSFULLY", traces);
					}
					else
					{
						MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
										MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}
				else
				{
					MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
									MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			// now initiate Send Message
			if (String.IsNullOrEmpty(this.emailAddress) || String.IsNullOrEmpty(this.emailPwd) ||
				String.IsNullOrEmpty(this.smtpbox) || String.IsNullOrEmpty(this.smtpport))
			{
				MessageBox.Show("Email settings appear to be invalid.  Please correct them in Program Settings and retry.",
					"A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			else if (String.IsNullOrEmpty(this.DeviceID))
			{
				MessageBox.Show("A device setting is not correct.  A bug report will be issued next.",
					"A configuration problem was found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				BugReport bugform = new BugReport(this.emailAddress, this.emailPwd, this.productkey,
					this.smtpbox, this.smtpport, SSLValue, "Device setting issue", traces, debugflag);
				bugform.ShowDialog();
			}
			else
			{
				// this control loop fixes a logic problem with returning to the send message form if there are errors
				// otherwise, if the form dialog is re-closed, the program terminates if back is initiated.
				while (true)
				{
					SendMsg sendmsgform = new SendMsg(this.emailAddress, this.emailPwd, this.DeviceID,
						this.smtpbox, this.smtpport, SSLValue, traces, debugflag);
					DialogResult sendmsgformresult = sendmsgform.ShowDialog();

					// calling processes should check for control code results for success or failure
					if (sendmsgformresult == DialogResult.OK)
					{
						if (traces)
						{
							et.Trace("SendMsg return", "Result OK");
							MessageBox.Show("Send Secure Message return was ok", "Result OK");
						}
						// An audit entry is written only for a send that returns OK.
						this.AuditFile.MakeAuditEntry("Secure Mail sent",
							"SUCCESSFUL",
							"Recipient: " + sendmsgform.UserInput.ToString(),
							traces);
						return;
					}
					else if (sendmsgformresult == DialogResult.Cancel)
					{
						if (traces)
						{
							et.Trace("SendMsg return", "Result Cancel");
							MessageBox.Show("Send Secure Message Cancelled", "Result Cancel");
						}
						return;
					}
					else if (sendmsgformresult == DialogResult.None)
					{
						if (traces)
						{
							et.Trace("SendMsg return", "Result None");
							MessageBox.Show("Send Secure Message Bad Parameter", "Result None");
						}
						return;
					}
					else if (sendmsgformresult == DialogResult.Retry)
					{
						if (traces)
						{
							et.Trace("SendMsg return", "Result Retry");
							MessageBox.Show("Send Secure Message Bad Parameter", "Result Retry");
						}
						continue;
					}
					break;
				}
				if (traces)
				{
					et.Trace("SendMsg return", "Result NOT OK, Cancel, or None");
					MessageBox.Show("Send Secure Mail return was not ok.", "Result NOT OK, Cancel or None");
				}
			}
		}

		/// <summary>
		/// Checks the PIN and password if required, then shows the decode message
		/// form and, when a reply is requested, the send message form.
		/// </summary>	
		private void decodeSecuredMessageToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// check pin if applicable
			if (this.PIN4Msgs)
			{
				PIN pinform = new PIN();
				DialogResult pinformresult = pinform.ShowDialog();
				if (pinformresult == DialogResult.OK)
				{
					string input = pinform.PINcode;
					if (input == this.PinCode)
					{
						if (this.traces) MessageBox.Show("Your PIN code was accepted.", "Pin Validated OK",
										MessageBoxButtons.OK, MessageBoxIcon.Information);

						AuditFile.MakeAuditEntry("DECODE SECURE MESSAGE", "Correct PIN code was provided",
							"SUCCESSFULLY", traces);
					}
					else
					{
						MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
										MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}
				else
				{
					MessageBox.Show("Your PIN code was not accepted.", "Pin Validation FAILED",
									MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			// check password age, may cause a form call to ValidatePassword based on idle timeout
			if (PasswordExpired)
			{
				bool authenticated;
				// Call Form's authentication routine
				authenticated = ValidatePassword("You must re-enter the password to decode a message.");
				if (!authenticated)
				{
					AuditFile.MakeAuditEntry("Decode Message",
										"UNSUCCESSFUL",
										"Bad Password provided for message from: " +
										 Environment.UserName.ToString(),
										 traces);

					MessageBox.Show("A valid password is required to gain access to this feature.",
										"Invalid Authentication",
										MessageBoxButtons.OK,
										MessageBoxIcon.Error);
					return;
				}
			}

			// show the decode message form
			DecryptMsg decryptmsg = new DecryptMsg(emailAddress, traces, debugflag);
			DialogResult decryptmsgresult = decryptmsg.ShowDialog();

			// calling process should check for control code results for success or failure
			if (decryptmsgresult == DialogResult.OK)
			{
				// a 'decrypt' process
				if (traces) MessageBox.Show("DecryptMsg return was ok", "Result OK");
				AuditFile.MakeAuditEntry("DecryptMsg",
					"SUCCESSFUL",
					"Message from: " + decryptmsg.UserInput.ToString(),
					traces);
			}
			else if (decryptmsgresult == DialogResult.Yes)
			{
				// a 'reply' process
				if (traces) MessageBox.Show("Decode Message return, reply requested", "Result OK");

				SendMsg sendmsgform = new SendMsg(this.emailAddress, this.emailPwd, this.DeviceID,
					this.smtpbox, this.smtpport, SSLValue, traces, debugflag);

				DialogResult sendmsgformresult = sendmsgform.ShowDialog();

				if (sendmsgformresult == DialogResult.OK)
				{
					if (traces) MessageBox.Show("Reply return was ok", "Result OK");
					AuditFile.MakeAuditEntry("Reply",
						"SUCCESSFUL",
						"Message sent to: " + sendmsgform.UserInput.ToString(),
						traces);
				}
			}
			else
			{
				if (traces) MessageBox.Show("Decode Message return was not ok.", "Result NOT OK");
				// Every result other than OK or Yes, including Cancel, is audited as unsuccessful.
				AuditFile.MakeAuditEntry("DecryptMsg",
					"UNSUCCESSFUL",
					"Message from: " + decryptmsg.UserInput.ToString(),
					traces);
			}

			// Settings are reloaded from the registry after the dialogs. Any value held only in
			// memory is replaced, and the working directory, the Run entry and the timer intervals
			// are all set again.
			this.LoadRegSettings();
		}
	}
}
