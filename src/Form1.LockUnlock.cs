/*
 * Moves files between a watched folder and an encrypted vault for the Form1 window. LockAFile
 * checks that the file exists and has OutputFileNameEn and EncryptFile produce an encrypted copy.
 * It copies that copy into the vault subfolder chosen by GetVaultFolder, then deletes the
 * cleartext and the leftover encrypted copy, writes an audit entry and drops the path from the
 * favorites, notification and watch lists. UnLockAFile goes the other way: OutputFileNameDe and
 * DecryptFile produce the cleartext, which is moved into defaultfolder, at its root or in a
 * subfolder picked by GetWatchFolder. Both methods pass work through shared form fields
 * (encryptedfilename, unencryptedfilename, password, newpath and the default vault folders),
 * filling them before each helper call and reading them back after it; GetShortFileName strips the
 * directory part of a path.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace IXVETRA
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public partial class Form1 : System.Windows.Forms.Form
	{

/// <summary>
/// Encrypts the file at path and files the encrypted copy in the vault. Returns false for a null
/// path, for a missing file (which is also dropped from MainWatchList), for a missing encrypted
/// output and for most file errors along the way. Once the copy step succeeds and the later
/// deletions do not throw, it returns true after the list cleanup.
/// </summary>
private bool LockAFile(string path) 
		{


			if(true == traces) 
				et.Trace("LockAFile entry with:", path);
			// The vault root depends on the TripleDES flag: root\My Vault\TripleDESVault or
			// root\My Vault\AESVault, each with ~work and fav subfolders. These fields are set
			// before the null check, so they change even when the call goes on to fail.
			if(TripleDES) 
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

			// A null path stops here, before anything is encrypted or removed from any list.
			if(null == path) 
			{
				return false;
			}
			// unencryptedfilename is the field the encryption helpers read, and it is only set
			// once the file is known to exist on disk.
			if(System.IO.File.Exists(path))
			{
				unencryptedfilename = path;
			}
			else 
			{
				if(traces)
					et.Trace(indent, "file does not exist at specified path", "removing from WL");

				// A path that no longer exists is dropped from the watch list, so it is not
				// offered for locking again, and the call reports failure.
				MainWatchList.Items.Remove(path);
				return false;	 
			}


			// The password field is refreshed from IXVETRAPassword on every call, before
			// EncryptFile runs.
			password = IXVETRAPassword.ToString();
			if(unencryptedfilename != "") 
			{	//if we are locking it or moving it into the vault, we always need a random name in the output filename, so always call this here
				if(traces) 
					et.Trace(indent, "Calling OutputFileNameEn module", "");
				OutputFileNameEn();
				if(traces) 
					et.Trace(indent, "LockAFile", "Back from OutputFileNameEn module call, now calling EncryptFile()");
				// The steps below read encryptedfilename, which this method does not assign
				// itself, right after these two calls.
				EncryptFile();
				if(traces) 
					et.Trace(indent, "LockAFile", "Back from EncryptFile() call");

				// Walks forward to the last directory separator in encryptedfilename, and
				// oldpointer ends one past it, so Substring keeps only the file name. Example: for
				// C:\w\ab.enc the separators sit at 2 and 4, oldpointer ends at 5 and newfilename
				// is ab.enc. With no separator, oldpointer stays 0 and the whole string is kept.
				int pointer = 0;
				int oldpointer = 0;
				while(encryptedfilename.IndexOf(Path.DirectorySeparatorChar, oldpointer) != -1) 
				{
					pointer = encryptedfilename.IndexOf(Path.DirectorySeparatorChar, oldpointer);
					oldpointer = 1 + pointer;
				}
				string newfilename = encryptedfilename.Substring(oldpointer);
				pointer = path.LastIndexOf(Path.DirectorySeparatorChar);

				if(debugflag) 
					MessageBox.Show(newfilename, "In LockAFile() and this is the encrypted name of the output file:");


				// newpath is a shared builder, so it is cleared here and the vault destination is
				// built from scratch rather than appended to a path left by an earlier call.
				newpath.Remove(0, newpath.Length);
				if(traces) 
					et.Trace(indent, "LockAFile", "Calling GetVaultFolder module");
				// The vault folders are derived again from the TripleDES flag right before newpath
				// starts from defaultvaultdir, so the destination root matches the flag at this
				// point.
				if(TripleDES)
				{
					defaultvaultdir.Remove(0, defaultvaultdir.Length);
					defaultworkdir.Remove(0, defaultworkdir.Length);
					defaultfavdir.Remove(0, defaultfavdir.Length);
					defaultvaultdir = Path.Combine(root, "My Vault", "TripleDESVault");
					defaultworkdir = Path.Combine(root, "My Vault", "TripleDESVault", "~work");
					defaultfavdir = Path.Combine(root, "My Vault", "TripleDESVault", "fav");
				} //end if TripleDES
				else 
				{
					defaultvaultdir.Remove(0, defaultvaultdir.Length);
					defaultworkdir.Remove(0, defaultworkdir.Length);
					defaultfavdir.Remove(0, defaultfavdir.Length);
					defaultvaultdir = Path.Combine(root, "My Vault", "AESVault");
					defaultworkdir = Path.Combine(root, "My Vault", "AESVault", "~work");
					defaultfavdir = Path.Combine(root, "My Vault", "AESVault", "fav");

				} // end else AES

				// GetVaultFolder is given the full cleartext path, and the index it returns picks
				// the vault subfolder in the switch below.
				int vaultfolderindex = GetVaultFolder(unencryptedfilename);
				if(traces) 
					et.Trace(indent, "LockAFile", "back from GetVaultFolder module call");
			
				// newpath starts from the vault root; the category subfolder and then the file
				// name are appended to it.
				newpath.Append(defaultvaultdir.ToString());

				// Index 0, or any value outside 1 to 11, adds no subfolder, so the file lands
				// directly in the vault root. Example: with the AES vault and index 2, the
				// destination becomes root\My Vault\AESVault\SPREADSHEET\ followed by the
				// encrypted file name.
				switch(vaultfolderindex) 
				{
					case 0:
						break;
					case 1:
						newpath.Append(Path.DirectorySeparatorChar + "WORDDOCS");
						break;
					case 2:
						newpath.Append(Path.DirectorySeparatorChar + "SPREADSHEET");
						break;
					case 3:
						newpath.Append(Path.DirectorySeparatorChar + "PRESENTATION");
						break;
					case 4:
						newpath.Append(Path.DirectorySeparatorChar + "TEXTFILES");
						break;
					case 5:
						newpath.Append(Path.DirectorySeparatorChar + "MEDIA");
						break;
 					case 6:
						newpath.Append(Path.DirectorySeparatorChar + "DATABASE");
						break;
					case 7:
						newpath.Append(Path.DirectorySeparatorChar + "WEBFILES");
						break;
					case 8:
						newpath.Append(Path.DirectorySeparatorChar + "CADDOCS");
						break;
					case 9:
						newpath.Append(Path.DirectorySeparatorChar + "ARCHIVE");
						break;
					case 10:
						newpath.Append(Path.DirectorySeparatorChar + "SOURCE_SCRIPT");
						break;
					case 11:
						newpath.Append(Path.DirectorySeparatorChar + "USERCUSTOM");
						break;


				}
				// The separator is appended after the switch, so the root case and every subfolder
				// case end with exactly one separator before the file name.
				newpath.Append(Path.DirectorySeparatorChar);
			
				newpath.Append(newfilename);
				if(traces) 
					et.Trace(indent, "LockAFile(), destination path for file being moved to vault", newpath.ToString());
	
				if(traces) 
					et.Trace(indent, "LockAFile -- Vault Destination:", newpath.ToString());

				// idpath keeps the vault destination as a plain string for the audit entry written
				// near the end.
				string idpath = newpath.ToString();
				//now copy the encryptedfilename to the vault dir
				if(System.IO.File.Exists(newpath.ToString())) 
				{
					// An older file with the same name in the vault is removed first. Every
					// exception here returns false except UnauthorizedAccessException, which only
					// traces and lets the method go on to the overwriting copy below.
					try 
					{
						System.IO.File.Delete(newpath.ToString());
						if(traces) 
							et.Trace(indent, "Deleted previous copy of encrypted file in the vault", "");
					}
					catch(System.ArgumentNullException are) 
					{
						if(traces) 
							et.Trace("LockAFile", "ArgumentNullException deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(are.Message.ToString(), "LockAFile() Argument Null Exception deleting encrypted file from vault");
						return false;
					}
					catch(System.UnauthorizedAccessException ue) 
					{
						if(traces) 
							et.Trace("LockAFile", "UnauthorizedAccessException deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(ue.Message.ToString(), "LockAFile() Unauthorized Access Exception deleting encrypted file from vault");
					}
					catch(System.NotSupportedException nse) 
					{
						if(traces) 
							et.Trace("LockAFile", "NotSupportedException deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(nse.Message.ToString(), "LockAFile() Not Supported Exception deleting encrypted file from vault");
						return false;
					}
					catch(System.IO.PathTooLongException pte) 
					{
						if(traces) 
							et.Trace("LockAFile", "PathTooLongException deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(pte.Message.ToString(), "LockAFile() Path too long Exception deleting encrypted file from vault");
						return false;
					}
					catch(System.IO.DirectoryNotFoundException dnfe) 
					{
						if(traces) 
							et.Trace("LockAFile", "DirectoryNotFoundException deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(dnfe.Message.ToString(), "LockAFile() Directory Not Found Exception deleting encrypted file from vault");
						return false;
					}
					catch(System.IO.IOException ioe) 
					{
						if(traces) 
							et.Trace("LockAFile", "IOException deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(ioe.Message.ToString(), "LockAFile() IO Exception deleting encrypted file from vault");
						return false;
					}
					catch(System.Exception e) 
					{
						if(traces) 
							et.Trace("LockAFile", "Exception deleting encrypted file from vault");
						if(debugflag) 
							MessageBox.Show(e.Message.ToString(), "LockAFile() Exception deleting encrypted file from vault");
						return false;
					}
				}  //finished with deletion of redundant file already in the vault, now do the copy

				if(traces) 
					et.Trace(indent, "LockAFile", "Sending next line (source, dest) to vault as:");
				if(traces) 
					et.Trace(newfilename, newpath.ToString());   
				

				// The encrypted output is copied, not moved, into the vault. Any copy exception
				// returns false while the cleartext is still untouched.
				if(System.IO.File.Exists(encryptedfilename)) 
				{
					try 
					{
						// Overwrite is true, so a vault file the earlier delete could not remove
						// is replaced if the file system allows it.
						System.IO.File.Copy(encryptedfilename, newpath.ToString(), true);
						if(traces) 
							et.Trace(indent, "LockAFile -- copied encrypted file from work dir:", newfilename);
					}
					catch(System.ArgumentNullException ane) 
					{
						if(traces) 
							et.Trace("LockAFile", "ArgumentNullException copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(ane.Message.ToString(), "LockAFile() Argument Null Exception copying encrypted file to the vault");
						return false;
					}
					catch(System.UnauthorizedAccessException ue) 
					{
						if(traces) 
							et.Trace("LockAFile", "UnauthorizedAccessException copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(ue.Message.ToString(), "LockAFile() Unauthorized Access Exception copying encrypted file to the vault");
						return false;
					}
					catch(System.NotSupportedException nse) 
					{
						if(traces) 
							et.Trace("LockAFile", "NotSupportedException copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(nse.Message.ToString(), "LockAFile() Not Supported Exception copying encrypted file to the vault");
						return false;
					}
					catch(System.IO.PathTooLongException pte) 
					{
						if(traces) 
							et.Trace("LockAFile", "PathTooLongException copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(pte.Message.ToString(), "LockAFile() Path too long Exception copying encrypted file to the vault");
						return false;
					}
					catch(System.IO.DirectoryNotFoundException dnfe) 
					{
						if(traces) 
							et.Trace("LockAFile", "DirectoryNotFoundException copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(dnfe.Message.ToString(), "LockAFile() Directory Not Found Exception copying encrypted file to the vault");
						return false;
					}
					catch(System.IO.IOException ioe) 
					{
						if(traces) 
							et.Trace("LockAFile", "IOException copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(ioe.Message.ToString(), "LockAFile() IO Exception copying encrypted file to the vault");
						return false;
					}
					catch(System.Exception e) 
					{
						if(traces) 
							et.Trace("LockAFile", "Exception copying encrypted file to the vault");
						if(debugflag) 
							MessageBox.Show(e.Message.ToString(), "LockAFile() Exception copying encrypted file to the vault");
						return false;
					}
				} //end if encrypted file exists
				else 
				{
					// When no encrypted output exists, the process's current directory is traced
					// and the method returns false before any file is deleted.
					if(traces) 
						et.Trace("LockAFile -- encrypted file not found in work dir:", encryptedfilename);
					string currentdirectory = System.Environment.CurrentDirectory;
					if(traces) 
						et.Trace(indent, "Work dir is:", currentdirectory);
					return false;
				}


				if(traces) 
					et.Trace(indent, "LockAFile -- next, we delete encrypted file from work dir:", newfilename);

				// The cleartext is only deleted after the vault copy is confirmed to exist. If
				// that check fails, the cleartext stays in place, but the method still carries on
				// to the cleanup below and returns true.
				if(System.IO.File.Exists(newpath.ToString())) 
				{
					if(traces) 
						et.Trace(indent, "LockAFile", "Encrypted file verified to exist in vault, removing unencrypted file from watch folder next.");
					if(debugflag) 
						MessageBox.Show(newpath.ToString(), "LockAFile() - Unencrypted file being removed is:");
					if(unencryptedfilename != "") 
					{
						try 
						{
							if(traces) 
								et.Trace(indent, "LockAFile -- removing cleartext version", unencryptedfilename);
							// Errors deleting the cleartext always show a message box, not only in
							// debug mode, and return false. By then the encrypted copy is already
							// in the vault.
							if(System.IO.File.Exists(path)) 
								System.IO.File.Delete(path);
						}
						catch(System.ArgumentNullException are) 
						{
							if(traces) 
								et.Trace("LockAFile", "ArgumentNullException deleting unencrypted file from watch dir");
							MessageBox.Show(are.Message.ToString(), "LockAFile() Argument Null Exception deleting unencrypted file from watch dir");
							return false;
						}
						catch(System.UnauthorizedAccessException ue) 
						{
							if(traces) 
								et.Trace("LockAFile", "UnauthorizedAccessException deleting unencrypted file from watch dir");
							MessageBox.Show(ue.Message.ToString(), "LockAFile() Unauthorized Access Exception deleting unencrypted file from watch dir");
							return false;
						}
						catch(System.NotSupportedException nse) 
						{
							if(traces) 
								et.Trace("LockAFile", "NotSupportedException deleting unencrypted file from watch dir");
							MessageBox.Show(nse.Message.ToString(), "LockAFile() Not Supported Exception deleting unencrypted file from watch dir");
							return false;
						}
						catch(System.IO.PathTooLongException pte) 
						{
							if(traces) 
								et.Trace("LockAFile", "PathTooLongException deleting unencrypted file from watch dir");
							MessageBox.Show(pte.Message.ToString(), "LockAFile() Path too long Exception deleting unencrypted file from watch dir");
							return false;
						}
						catch(System.IO.DirectoryNotFoundException dnfe) 
						{
							if(traces) 
								et.Trace("LockAFile", "DirectoryNotFoundException deleting unencrypted file from watch dir");
							MessageBox.Show(dnfe.Message.ToString(), "LockAFile() Directory Not Found Exception deleting unencrypted file from watch dir");
							return false;
						}
						catch(System.IO.IOException ioe) 
						{
							if(traces) 
								et.Trace("LockAFile", "IOException deleting unencrypted file from watch dir");
							MessageBox.Show(ioe.Message.ToString(), "LockAFile() IO Exception deleting unencrypted file from watch dir");
							return false;
						}
						catch(System.Exception e) 
						{
							if(traces) 
								et.Trace("LockAFile", "Exception deleting unencrypted file from watch dir");
							MessageBox.Show(e.Message.ToString(), "LockAFile() Exception deleting unencrypted file from watch dir");
							return false;
						}
					}//end if unencryptedfilename wasn't null
				} //end if clear target file existed

				//Now DELETE ENCRYPTED FILE in work dir
				try 
				{
					// newfilename has no directory part, so Exists and Delete resolve it against
					// the process's current directory, the same directory traced when the
					// encrypted output is missing.
					if(System.IO.File.Exists(newfilename))
						System.IO.File.Delete(newfilename);
				}
				catch(System.ArgumentNullException are) 
				{
					if(traces) 
						et.Trace("LockAFile", "ArgumentNullException deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(are.Message.ToString(), "LockAFile() Argument Null Exception deleting encrypted file from application work dir");
					return false;
				}
				catch(System.UnauthorizedAccessException ue) 
				{
					if(traces) 
						et.Trace("LockAFile", "UnauthorizedAccessException deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(ue.Message.ToString(), "LockAFile() Unauthorized Access Exception deleting encrypted file from application work dir");
					return false;
				}
				catch(System.NotSupportedException nse) 
				{
					if(traces) 
						et.Trace("LockAFile", "NotSupportedException deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(nse.Message.ToString(), "LockAFile() Not Supported Exception deleting encrypted file from application work dir");
					return false;
				}
				catch(System.IO.PathTooLongException pte) 
				{
					if(traces) 
						et.Trace("LockAFile", "PathTooLongException deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(pte.Message.ToString(), "LockAFile() Path too long Exception deleting encrypted file from application work dir");
					return false;
				}
				catch(System.IO.DirectoryNotFoundException dnfe) 
				{
					if(traces) 
						et.Trace("LockAFile", "DirectoryNotFoundException deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(dnfe.Message.ToString(), "LockAFile() Directory Not Found Exception deleting encrypted file from application work dir");
					return false;
				}
				catch(System.IO.IOException ioe) 
				{
					if(traces) 
						et.Trace("LockAFile", "IOException deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(ioe.Message.ToString(), "LockAFile() IO Exception deleting encrypted file from application work dir");
					return false;
				}
				catch(System.Exception e) 
				{
					if(traces) 
						et.Trace("LockAFile", "Exception deleting encrypted file from application work dir");
					if(debugflag) 
						MessageBox.Show(e.Message.ToString(), "LockAFile() Exception deleting encrypted file from application work dir");
					return false;
				}

				//CREATE AUDIT ENTRY
				AuditFile.MakeAuditEntry("FILE ENCRYPTED", unencryptedfilename, idpath, traces);
		

				//CHECK FAVORITES LIST
				if(FavoritesList.Items.Contains(path) == true)
				{
					// The audit entry just above records the cleartext path first and the vault
					// path second. After it, the original path is dropped from the favorites,
					// notification and watch lists, each removal guarded by Contains. Runs that
					// return earlier leave all three lists as they were, except a missing file,
					// which is dropped from the watch list at the start.
					FavoritesList.Items.Remove(path);
					if(traces) 
						et.Trace(indent, "removed from FavoritesList", path);
				}
				//REMOVE FROM NOTIFICATION LIST
				if(HasBeenNotified.Contains(path) == true) 
				{
					HasBeenNotified.Remove(path);
					if(traces) 
						et.Trace(indent, "Removed from notification list:", path);
				}
				//REMOVE FROM WATCH LIST
				if(MainWatchList.Items.Contains(path) == true)  
				{
					MainWatchList.Items.Remove(path);
					if(traces) 
						et.Trace(indent, "Removed from tempWatchList:", path);
				}
				if(traces) 
					et.Trace(indent, "LockAFile complete: ", encryptedfilename);

				return true;  //this should stop the encrypted version of the file from getting the event to get encrypted again
			}
			else 
			{
				if(debugflag) 
				{
					if(debugflag) 
						MessageBox.Show("File was not secured.", "LockAFile() Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				if(traces) 
					et.Trace("LockAFile -- File not locked:", unencryptedfilename);
				return false;
			}



		}

		/// <summary>
		/// Decrypts file and moves the cleartext into the watch folder. It returns nothing:
		/// failures are traced or shown in message boxes and the method keeps going. The audit
		/// entry at the end is written on every path through it, including a null file.
		/// </summary>
		private void UnLockAFile(string file) 
		{

			if(traces) 
				et.Trace("UnLockAFile", file);

			// encryptedfilename is emptied before the null check and then filled by appending
			// file, so a null argument leaves it empty rather than holding the name from the
			// previous call.
			encryptedfilename="";
			password = IXVETRAPassword.ToString();
			
			if(null != file) 
			{
				encryptedfilename += file;
				if(traces) 
					et.Trace(indent, "calling OutputFileNameDe()", "");
				// OutputFileNameDe and DecryptFile run after encryptedfilename and password are
				// set above. The code after them reads unencryptedfilename, which this method does
				// not assign itself.
				OutputFileNameDe();
				if(traces) 
					et.Trace(indent, "UnLockAFile", "back from call to OutputFileNameDe(), calling DecryptFile() next");
				DecryptFile();
				if(traces) 
					et.Trace(indent, "UnLockAFile", "back from call DecryptFile()");

				// Same last-separator scan as in LockAFile: newfilename is the part of
				// unencryptedfilename after its last directory separator, or the whole string if
				// it has none.
				int pointer = 0;
				int oldpointer = 0;
				while(unencryptedfilename.IndexOf(Path.DirectorySeparatorChar, oldpointer) != -1) 
				{
					pointer = unencryptedfilename.IndexOf(Path.DirectorySeparatorChar, oldpointer);
					oldpointer = 1 + pointer;
				}
				string newfilename = unencryptedfilename.Substring(oldpointer);


				// newpath is cleared so the destination is built fresh inside defaultfolder.
				newpath.Remove(0, newpath.Length);
				int watchfolderindex;
				// When CreateVaultDirStructure is set, the vault's category subfolders are
				// mirrored in the watch folder. Otherwise the file goes straight into the watch
				// folder root.
				if(CreateVaultDirStructure)
				{
					if(traces) 
						et.Trace(indent, "User wants watch dir structured like vault dir", "calling GetWatchFolder() next...");
					// Unlike GetVaultFolder in LockAFile, GetWatchFolder is passed only the bare
					// file name, not a full path.
					watchfolderindex = GetWatchFolder(newfilename);
					if(traces) 
						et.Trace(indent, "UnLockAFile", "back from call GetWatchFolder()");


					// The root here comes from defaultfolder, not from the vault fields that
					// LockAFile sets.
					newpath.Append(defaultfolder.ToString());

					// Index 0, or any unlisted value, adds no subfolder. Example: index 4 with
					// defaultfolder D gives D\TEXTFILES\ followed by the file name.
					switch(watchfolderindex) 
					{
						case 0: 
							break;
						case 1:
							newpath.Append(Path.DirectorySeparatorChar + "WORDDOCS");
							break;
						case 2:
							newpath.Append(Path.DirectorySeparatorChar + "SPREADSHEET");
							break;
						case 3:
							newpath.Append(Path.DirectorySeparatorChar + "PRESENTATION");
							break;
						case 4:
							newpath.Append(Path.DirectorySeparatorChar + "TEXTFILES");
							break;
						case 5:
							newpath.Append(Path.DirectorySeparatorChar + "MEDIA");
							break;
						case 6:
							newpath.Append(Path.DirectorySeparatorChar + "DATABASE");
							break;
						case 7:
							newpath.Append(Path.DirectorySeparatorChar + "WEBFILES");
							break;
						case 8:
							newpath.Append(Path.DirectorySeparatorChar + "CADDOCS");
							break;
						case 9:
							newpath.Append(Path.DirectorySeparatorChar + "ARCHIVE");
							break;
						case 10:
							newpath.Append(Path.DirectorySeparatorChar + "SOURCE_SCRIPT");
							break;
						case 11:
							newpath.Append(Path.DirectorySeparatorChar + "USERCUSTOM");
							break;
					}

					newpath.Append(Path.DirectorySeparatorChar);
					newpath.Append(newfilename);
				} //end if CreateVaultDirStructure - i.e. user wants unencrypted files in the same dir structire in the 
					//watch folder as they are in the vault.
				else 
				{
					//put unlocked files in the watch folder root;
					if(traces) 
						et.Trace(indent, "user wants unlocked files put in watch folder root", "");
					newpath.Append(defaultfolder.ToString());
					newpath.Append(Path.DirectorySeparatorChar);
					//CAUTION - WHEN PUTTING FILES IN THE ROOT FOLDER - YOU HAVE TO USE ONLY THE FILE NAME (NO PATH)
					newpath.Append(newfilename);
				}

				if(traces) 
					et.Trace(indent, "UnLockAFile, full path of encrypted file being unlocked ", newpath.ToString());

				if(traces) 
					et.Trace(indent, "UnLockAFile, attempting to move unlocked file to watch folder", newpath.ToString());

				// An existing file at the destination is deleted first because the two-argument
				// File.Move does not overwrite. Delete errors show an error box but do not stop
				// the method, and the move below then fails on the existing file and reports its
				// own error.
				if(System.IO.File.Exists(newpath.ToString()))
				{
					try 
					{ 		
						//new in 1.5 - if it exists there - delete it before moving from work to watch
						if(traces) 
							et.Trace(indent, "UnLockAFile, file already exists in watch folder, will attempt to delete ", newpath.ToString());
						System.IO.File.Delete(newpath.ToString());
						if(traces) 
							et.Trace(indent, "UnLockAFile, deleted ", newpath.ToString());
					}				

					catch(System.ArgumentNullException are) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "ArgumentNullException deleting unencrypted file from watch dir");
						MessageBox.Show(are.Message.ToString(), "UnLockAFile() Argument Null Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.UnauthorizedAccessException ue) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "UnauthorizedAccessException deleting unencrypted file from watch dir");
						MessageBox.Show(ue.Message.ToString(), "UnLockAFile() Unauthorized Access Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.NotSupportedException nse) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "NotSupportedException deleting unencrypted file from watch dir");
						MessageBox.Show(nse.Message.ToString(), "UnLockAFile() Not Supported Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.IO.PathTooLongException pte) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "PathTooLongException deleting unencrypted file from watch dir");
						MessageBox.Show(pte.Message.ToString(), "UnLockAFile() Path too long Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.IO.DirectoryNotFoundException dnfe) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "DirectoryNotFoundException deleting unencrypted file from watch dir");
						MessageBox.Show(dnfe.Message.ToString(), "UnLockAFile() Directory Not Found Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.IO.IOException ioe) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "IOException deleting unencrypted file from watch dir");
						MessageBox.Show(ioe.Message.ToString(), "UnLockAFile() IO Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.Exception e) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "Exception deleting unencrypted file from watch dir");
						MessageBox.Show(e.Message.ToString(), "UnLockAFile() Exception deleting unencrypted file from watch dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}



				} //end if exists
				else 
				{
					if(traces) 
						et.Trace(indent, "UnLockAFile, item did not exist in WF", newpath.ToString());
				}//end else not exist

				// The cleartext is moved, not copied, from where DecryptFile left it, so after a
				// successful move no copy remains in the work location. Each exception shows an
				// error box, and the method continues to the audit entry.
				if(System.IO.File.Exists(unencryptedfilename))
				{
					//now, maybe finally, do the move	
					try 
					{
						if(traces) 
							et.Trace(true, "UnLockAFile, now attempting to move unencrypted file from app work dir to watch folder", unencryptedfilename);
						System.IO.File.Move(unencryptedfilename, newpath.ToString());
						if(traces) 
							et.Trace(true, "UnLockAFile, moved unencrypted file from app work dir to watch folder", newpath.ToString());
					}
					catch(System.ArgumentNullException are) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "ArgumentNullException attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(are.Message.ToString(), "UnLockAFile() Argument Null Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.UnauthorizedAccessException ue) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "UnauthorizedAccessException attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(ue.Message.ToString(), "UnLockAFile() Unauthorized Access Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.NotSupportedException nse) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "NotSupportedException attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(nse.Message.ToString(), "UnLockAFile() Not Supported Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.IO.PathTooLongException pte) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "PathTooLongException attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(pte.Message.ToString(), "UnLockAFile() Path too long Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.IO.DirectoryNotFoundException dnfe) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "DirectoryNotFoundException attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(dnfe.Message.ToString(), "UnLockAFile() Directory Not Found Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.IO.IOException ioe) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "IOException attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(ioe.Message.ToString(), "UnLockAFile() IO Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					catch(System.Exception e) 
					{
						if(traces) 
							et.Trace("UnLockAFile", "Exception attempting to move unencrypted file from app work dir to watch folder");
						MessageBox.Show(e.Message.ToString(), "UnLockAFile() Exception moving unencrypted file from working dir", MessageBoxButtons.OK, MessageBoxIcon.Error);

					}

				} //end if exist

				else 
				{ //else for if unencryptedfilename existed
					// A missing decrypted file is only traced. No message box is shown, even with
					// debugflag set.
					if(traces) 
						et.Trace("ERROR in UnLockAFile, unencrytpted filename in working dir did not exist", unencryptedfilename);
				}
			}//end not null
			else 
			{
				// A null file is only traced, and shown in a message box only in debug mode.
				if(traces) 
					et.Trace(indent, "UnLockAFile", "Filename was null value");
				if(debugflag) 
					MessageBox.Show("UnLockAFile() Filename was null.", "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} //end else for null value filename


			//AT THIS POINT - THE UNENCRYPTED FILE IS AT DESTINATION, SO CREATE AN AUDIT ENTRY
			if(traces) 
				et.Trace(indent, "UnLockAFile, calling MakeAuditEntry()next with", unencryptedfilename);
			// The entry is written whether or not the move succeeded. It puts the watch-folder
			// destination first and the encrypted source second, matching LockAFile's
			// cleartext-then-vault order. With a null file, newpath is not rebuilt in this call,
			// so it holds whatever the previous call left in it.
			AuditFile.MakeAuditEntry("FILE UNENCRYPTED", newpath.ToString(), file, traces);
			if(traces) 
				et.Trace(indent, "UnLockAFile", "leaving module");
		}

		/// <summary>
		/// Returns the part of fullpathname after its last directory separator, using the same
		/// forward scan as the lock and unlock methods. Example: C:\a\b.txt gives b.txt, b.txt
		/// stays b.txt, and a path ending in a separator such as C:\a\ gives an empty string.
		/// </summary>
		private string GetShortFileName(string fullpathname) 
		{
			int pointer = 0;
			int oldpointer = 0;
			while(fullpathname.IndexOf(Path.DirectorySeparatorChar, oldpointer) != -1) 
			{
				pointer = fullpathname.IndexOf(Path.DirectorySeparatorChar, oldpointer);
				oldpointer = 1 + pointer;
			}
			string shortname = fullpathname.Substring(oldpointer);
			if(debugflag) 
				MessageBox.Show(shortname, "Shortfile Name result", MessageBoxButtons.OK, MessageBoxIcon.Information);

			// The exit trace is written only when both NotInScan and traces are set.
			if(NotInScan) 
				if(traces) 
					et.Trace(indent, "GetShortFileName exiting with ", shortname);
			return shortname;
		}



		
	} //end class Form1
} //end namespace IXVETRA
