/*
 * Sorts files into numbered category folders under defaultfolder, encrypts and decrypts single
 * files with AES (Rijndael) or TripleDES, builds the matching output file names, and wraps a
 * string cipher. EncryptFile and DecryptFile take no arguments. They work on the form fields
 * unencryptedfilename, encryptedfilename, password and the TripleDES flag. EncryptFile writes to
 * whatever name OutputFileNameEn last built from unencryptedfilename, and OutputFileNameDe builds
 * the reverse name for DecryptFile. Both crypto methods set the process working directory and open
 * the bare output name relative to it. Encode and Decode pass one fixed parameter set, keyed by
 * DeviceID, to StringEncDec.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Management;
using System.Text;

namespace IXVETRA
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Maps a file name to a category code from 0 to 11 by its last extension. It returns 0
		/// when the name has no dot, when no list matches, or when the category folder cannot be
		/// created. Codes 6, 7 and 10 can come straight from checkbox flags without touching the
		/// disk, and 11 means the USERCUSTOM folder.
		/// </summary>
		private int GetWatchFolder(string filename)
		{
			if(traces)et.Trace("GetWatchFolder - entry parm:", filename);

			int lastdot = 0;
			int searchstart = 0;
			
			// ckbxstatus is read as a string of one-character flags. Positions 5, 8 and 9 gate the
			// .DB, .PL and source-code shortcuts below, and "1" means on.
			string cbstatus = ckbxstatus.ToString();
			

			if(debugflag)MessageBox.Show(filename, "is the name of the document to check in GetVaultFolder.", 
											MessageBoxButtons.OK, MessageBoxIcon.Information );

			if(filename.Contains("."))
			{

				// Finds the last dot by searching again just past each hit. For "notes.backup.TXT"
				// lastdot ends at 12, so the extension is ".TXT".
				while(filename.IndexOf(".", searchstart) !=-1)
				{
					lastdot = filename.IndexOf(".", searchstart);
					searchstart = lastdot +1;
				}

				// The extension keeps its dot and is upper-cased, so "a.cs" gives ".CS" and all
				// later comparisons ignore case.
				string estring = filename.Substring(lastdot, (filename.Length - lastdot));
				string eUstring = estring.ToUpper();

				// These shortcuts run before any category list. Because of how the || is grouped,
				// .O, .A and .1 return 10 whatever flag 9 holds. The other source extensions need
				// flag 9 set to "1", and otherwise fall through to the lists.
				if (eUstring == ".DB" && cbstatus.Substring(5,1) == "1"){return 6;}
				else if (eUstring == ".PL" && cbstatus.Substring(8,1) == "1"){return 7;}
				else if (  eUstring == ".O" || 
						   eUstring == ".A" || 
						   eUstring == ".1" || 
						 ((eUstring == ".C" ||
						   eUstring == ".D" ||
						   eUstring == ".E" ||
						   eUstring == ".F" ||
						   eUstring == ".H" ||
						   eUstring == ".L" ||
						   eUstring == ".M" ||
						   eUstring == ".S" ||
						   eUstring == ".Y" ||
						   eUstring == ".JS" ||
						   eUstring == ".PP" ||
						   eUstring == ".ASP" ||
						   eUstring == ".CS") && cbstatus.Substring(9,1) == "1"))
					{return 10;}
				else
				{
					int hsdFolder = 0;
					string fullFolderName = null;

					// Custom types are checked before every built-in list, so an extension listed
					// here goes to USERCUSTOM even if a built-in list also holds it. Contains is a
					// substring test, so ".DOC" also matches a list that holds ".DOCX".
					string cusfiletypes = UserCustomString.ToString();
				
					if(cusfiletypes.Contains(eUstring))
					{
						// The custom folder is created on demand, and both paths return 11.
						fullFolderName = Path.Combine(defaultfolder.ToString(), "USERCUSTOM");
						if(Directory.Exists(fullFolderName) )
						{
							return 11;
						}
						else
						{
 							Directory.CreateDirectory(fullFolderName);
							return 11;
						}
					}
				
					// In each branch the code and folder name are recorded, and the method returns
					// at once if the folder exists. Otherwise control leaves the chain and reaches
					// the shared create block below. The first list that contains the extension
					// wins, so the order of these branches decides the category.
					if(worddocfilestring.Contains(eUstring))
					{
						hsdFolder = 1;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "WORDDOCS");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}	
					}
					else if(spreadsheetstring.Contains(eUstring) && eUstring != ".CS")
					{
						hsdFolder = 2;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "SPREADSHEET");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;

						}	
					}
					else if(presentationstring.Contains(eUstring))
					{
						hsdFolder = 3;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "PRESENTATION");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}	
					}
					else if(textfilestring.Contains(eUstring))
					{
						hsdFolder = 4;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "TEXTFILES");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}		
					}
					else if(mediafilestring.Contains(eUstring))
					{
						hsdFolder = 5;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "MEDIA");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}
					}
					else if(databasefilestring.Contains(eUstring))
					{
						hsdFolder = 6;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "DATABASE");

						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}
					}
					else if(webpagefilestring.Contains(eUstring))
					{
						hsdFolder = 7;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "WEBFILES");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}
					}
					else if(cadfilestring.Contains(eUstring))
					{
						hsdFolder = 8;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "CADDOCS");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}
					}
					else if(archivefilestring.Contains(eUstring))
					{
						hsdFolder = 9;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "ARCHIVE");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}
					}
					else if(sourceandscriptstring.Contains(eUstring))
					{
						hsdFolder = 10;
						fullFolderName = Path.Combine(defaultfolder.ToString(), "SOURCE_SCRIPT");
						
						if(Directory.Exists(fullFolderName) )
						{
							return hsdFolder;
						}
					}
					else
					{
						// No list matched, so nothing is created and 0 is returned.
						if(traces)et.Trace("GetWatchFolder", "No extension match found");
						return 0;
					}

					// Reached only when a category matched but its folder was missing.
					// CreateDirectory also makes any missing parent folders, and on success the
					// category code is returned.
					try
					{
		 				Directory.CreateDirectory(fullFolderName);
						if(traces)et.Trace("GetWatchFolder return, created: ",fullFolderName);
						return hsdFolder;
					}
					catch(ArgumentNullException ane)
					{
						// Every failure is traced, shown to the user and mapped to 0. That is the
						// same value as "no match", so a caller cannot tell the two apart from the
						// return value.
						if(traces)et.Trace("GetWatchFolder", "ArgumentNullException creating a directory in vault.");
						MessageBox.Show( ane.Message.ToString(), "GetWatchFolder() Argument Null Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}
					catch(UnauthorizedAccessException uae)
					{
						if(traces)et.Trace("GetWatchFolder", "UnauthorizedAccessException creating a directory in vault.");
						MessageBox.Show( uae.Message.ToString(), "GetWatchFolder() Unauthorized Access Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}
					catch(NotSupportedException nse)
					{
						if(traces)et.Trace("GetWatchFolder", "NotSupportedException creating a directory in vault.");
						MessageBox.Show( nse.Message.ToString(), "GetWatchFolder() Not Supported Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}
					catch(PathTooLongException ptl)
					{
						if(traces)et.Trace("GetWatchFolder", "PathTooLongException creating a directory in vault.");
						MessageBox.Show( ptl.Message.ToString(), "GetWatchFolder() Path too long Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}
					catch(DirectoryNotFoundException dnf)
					{
						if(traces)et.Trace("GetWatchFolder", "DirectoryNotFoundException creating a directory in vault.");
						MessageBox.Show( dnf.Message.ToString(), "GetWatchFolder() Directory Not Found Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}
					catch(IOException io)
					{
						// IOException is caught after PathTooLongException and
						// DirectoryNotFoundException because both derive from it. Putting it first
						// would make those handlers unreachable, and the compiler rejects that.
						if(traces)et.Trace("GetWatchFolder", "IOException creating a directory in vault.");
						MessageBox.Show( io.Message.ToString(), "GetWatchFolder() IO Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}	
					catch(Exception ex)
					{
						if(traces)et.Trace("GetWatchFolder", "Exception creating a directory in vault.");
						MessageBox.Show( ex.Message.ToString(), "GetWatchFolder() Exception creating a directory in vault.",
												  MessageBoxButtons.OK, MessageBoxIcon.Error);
						return 0;
					}

				}

				
			}
			else
			{
				return 0;
			}
		}
		/// <summary>
		/// Encrypts unencryptedfilename into encryptedfilename in the working folder chosen by the
		/// TripleDES flag. Any failure ends in one error box and no exception reaches the caller.
		/// </summary>
		private void EncryptFile()
		{
			if(traces)et.Trace("EncryptFile: ", unencryptedfilename);
			
			FileStream fsOut = null, fsIn = null;
			try
			{
				int chars;
				int i;
				// Makes the password exactly 8 characters and writes it back to the password
				// field, so later calls see the changed value. Longer values are cut, and shorter
				// ones are padded with the loop index: "abc" becomes "abc01234" and an empty
				// password becomes "01234567". At most 8 are added, so each index is one digit.
				if (password.Length > 8)password = password.Substring (0, 8);
				else if (password.Length < 8)
				{
					chars = 8 - password.Length;
					for (i = 0; i < chars; i++)
					{
						password = password + i;
					}
				}
				//Create an encoding format that will be applied across both encryption and decryption
				UnicodeEncoding UE = new UnicodeEncoding();

				//Turn password string into a byte array because that's what the API expects
				byte[] key = UE.GetBytes(password);

				//Create the file streams to handle the input and output files

				if(TripleDES)Directory.SetCurrentDirectory(defaultTripleDESworkdir);
				else Directory.SetCurrentDirectory(defaultworkdir);

				// The bare encryptedfilename is resolved against the working directory set just
				// above. FileMode.Create truncates any existing file of that name.
				fsOut = new FileStream (encryptedfilename, FileMode.Create);

				if(!TripleDES)//do the AES algorithm
				{
					//Create the crypto stream
					RijndaelManaged RMCrypto = new RijndaelManaged();
					if(traces)et.Trace(indent, "EncryptFile", "Creating AES crypto filestream");
					// One byte array serves as both key and IV. UTF-16 gives 2 bytes per
					// character, so the 8 characters make 16 bytes: a 128-bit AES key, and also
					// the size of Rijndael's default 128-bit block for the IV.
					CryptoStream encStep = new CryptoStream (fsOut, (RMCrypto.CreateEncryptor(key, key)), CryptoStreamMode.Write);
					
					if(traces)et.Trace(indent, "EncryptFile using Rinjandael algorithm, keysize of ", RMCrypto.KeySize.ToString());

					if(traces)et.Trace(indent, "EncryptFile", "Reading unencrypted data");
					fsIn =  new FileStream(unencryptedfilename, FileMode.Open, FileAccess.Read);

					// ReadByte returns an int so that -1 can mark the end of the stream. It is
					// tested before being narrowed to a byte.
					while ((chars = fsIn.ReadByte()) != -1)
					{
						//Read cleartext data from source and write to crypto stream
						encStep.WriteByte((byte)chars);
					}
					if(traces)et.Trace(indent, "EncryptFile", "Encrypted the cleartext data");

					if(debugflag)MessageBox.Show("Everything has been encrypted OK", "ENCRYPTION SUCCEEDED", 
							MessageBoxButtons.OK, MessageBoxIcon.Information );


					//Close all related file streams, to flush data to disk and free handles
					if(traces)et.Trace(indent, "EncryptFile", "closing filestreams");
					// Closing encStep first writes the final padded block into fsOut. Closing
					// fsOut before it would lose that block.
					encStep.Close();
					fsIn.Close();
					fsOut.Close();
					if(traces)et.Trace(indent, "EncryptFile", "all filestreams closed");
				}
				else //Do the 3DES algorithm, which is here is called 'TripleDES'
				{
					//Create the crypto stream
					TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
					if(traces)et.Trace(indent, "EncryptFile", "Creating 3DES crypto filestream");
					// The 16-byte key gives TripleDES its two-key form, and the same array is
					// again passed as the IV.
					CryptoStream encStep = new CryptoStream (fsOut, (tripleDes.CreateEncryptor(key, key)), CryptoStreamMode.Write);
					
					if(traces)et.Trace(indent, "EncryptFile using TripleDES algorithm, keysize of ",tripleDes.KeySize.ToString());

					if(traces)et.Trace(indent, "EncryptFile", "Reading unencrypted data");
					fsIn =  new FileStream(unencryptedfilename, FileMode.Open, FileAccess.Read);

					while ((chars = fsIn.ReadByte()) != -1)
					{
						//Read cleartext data from source and write to crypto stream
						encStep.WriteByte((byte)chars);
					}
					if(traces)et.Trace(indent, "EncryptFile", "Encrypted the cleartext data");

					if(debugflag)MessageBox.Show("Everything has been encrypted OK", "ENCRYPTION SUCCEEDED", 
							MessageBoxButtons.OK, MessageBoxIcon.Information );


					//Close all related file streams, to flush data to disk and free handles
					if(traces)et.Trace(indent, "EncryptFile", "closing filestreams");
					encStep.Close();
					fsIn.Close();
					fsOut.Close();
					if(traces)et.Trace(indent, "EncryptFile", "all filestreams closed");
				}
			}
			catch
			{
				// Both streams are closed before File.Delete so that no open handle of this
				// process holds the output file.
				if(fsIn != null)fsIn.Close();
				if(fsOut != null){ fsOut.Close(); File.Delete(fsOut.Name); }	// no partial output for the caller to take as encrypted
				MessageBox.Show("Encryption has failed!", "Error",
				MessageBoxButtons.OK, MessageBoxIcon.Error );
			}

		}
		/// <summary>
		/// Decrypts encryptedfilename into unencryptedfilename. It returns quietly if the encrypted
		/// file is missing. Failures are only traced, never shown, and any partial output is
		/// deleted.
		/// </summary>
		private void DecryptFile()
		{
			if(traces)et.Trace("DecryptFile", encryptedfilename);

			if(File.Exists(encryptedfilename))
			{
				if(traces)et.Trace(indent, "verifying existence of file", encryptedfilename);
			}
			else
			{
				if(traces)et.Trace(indent, "DecryptFile() ABORTING PROCESS, failed to verify the existence of file", encryptedfilename);
				return;
			}
			

			int chars;
			//Ensure that the key is 8 chars

			if (password.Length > 8)password = password.Substring (0, 8);
			else if (password.Length < 8)
			{
				// Same padding as in EncryptFile, and the two must stay identical or the keys
				// differ. For example, "abc" must become "abc01234" on both sides.
				chars = 8 - password.Length;
				for (int i = 0; i < chars; i++)
				{
					password = password + i;
				}
			}
	
			if(traces)et.Trace(indent, "DecryptFile", "Got the decrypt key");

			// Create an encoding format that will be applied across both encryption and decryption
			UnicodeEncoding UE = new UnicodeEncoding();

			// Turn password string into a byte array because that's what the API expects
			byte[] key = UE.GetBytes(password);

			// Uses the same folder choice as encryption, so the bare file names resolve in the
			// folder where EncryptFile wrote them.
			if(TripleDES)Directory.SetCurrentDirectory(defaultTripleDESworkdir);
			else Directory.SetCurrentDirectory(defaultworkdir);

			if(traces)et.Trace(indent, "DecryptFile", "Attempting to read the encrypted data");

			FileStream fsIn = null, fsOut = null;
			try
			{
				// Create the file streams to handle the input and output files
				fsIn = new FileStream(encryptedfilename, FileMode.Open);
	
				if(!TripleDES)//Do the AES algorithm
				{
					//Create the crypto stream
					RijndaelManaged RMCrypto = new RijndaelManaged();
					// A read-mode CryptoStream decrypts as bytes are pulled. A wrong password
					// typically shows up as a CryptographicException when the last block's padding
					// is checked, after earlier bytes have already been written.
					CryptoStream encStep = new CryptoStream (fsIn, RMCrypto.CreateDecryptor(key, key), CryptoStreamMode.Read);
					if(traces)et.Trace(indent, "DecryptFile using Rinjandael algorithm, keysize of ", RMCrypto.KeySize.ToString());

					// The output file is created only after the decryptor is set up, so a failure
					// in CreateDecryptor leaves no empty output file behind.
					fsOut = new FileStream (unencryptedfilename, FileMode.Create);

					if(traces)et.Trace(indent, "DecryptFile", "writing cleartext data");
					chars = 0;

					while ((chars = encStep.ReadByte()) != -1)
					{
						fsOut.WriteByte((byte)chars);
					}

					//Close all related file streams, to flush data to disk and free handles
					if(traces)et.Trace(indent, "DecryptFile", "closing filestreams");
					// fsOut is closed first so the cleartext reaches disk, then the crypto stream
					// and its source are closed.
					fsOut.Close();
					encStep.Close();
					fsIn.Close();
					if(traces)et.Trace(indent, "DecryptFile", "all filestreams closed");
				}
				else//Do the 3DES algorithm, which here is called 'TripleDES'
				{
					//Create the crypto stream
					TripleDESCryptoServiceProvider tripleDes = new TripleDESCryptoServiceProvider();
					if(traces)et.Trace(indent, "DecryptFile", "Creating 3DES crypto filestream");
					CryptoStream encStep = new CryptoStream (fsIn, tripleDes.CreateDecryptor(key, key), CryptoStreamMode.Read);
					if(traces)et.Trace(indent, "DecryptFile using TripleDES algorithm, keysize of ", tripleDes.KeySize.ToString());

					fsOut = new FileStream (unencryptedfilename, FileMode.Create);

					if(traces)et.Trace(indent, "DecryptFile", "writing cleartext data");
					chars = 0;

					while ((chars = encStep.ReadByte()) != -1)
					{
						fsOut.WriteByte((byte)chars);
					}

					//Close all related file streams, to flush data to disk and free handles
					if(traces)et.Trace(indent, "DecryptFile", "closing filestreams");
					fsOut.Close();
					encStep.Close();
					fsIn.Close();
					if(traces)et.Trace(indent, "DecryptFile", "all filestreams closed");
				}
			}
			catch (UnauthorizedAccessException uae)
			{
				// Each handler traces, closes the streams and deletes the partial cleartext.
				// Nothing is rethrown or shown, so the caller sees only a missing output file.
				// Exceptions of other types still propagate.
				if(traces)et.Trace(indent, "DecryptFile() caught an UnauthorizedAccessException ", uae.Message.ToString());
				if(fsIn != null)fsIn.Close();
				if(fsOut != null){ fsOut.Close(); File.Delete(fsOut.Name); }
			}
			catch (ArgumentException ae)
			{
				if(traces)et.Trace(indent, "DecryptFile() caught an ArgumentException ", ae.Message.ToString());
				if(fsIn != null)fsIn.Close();
				if(fsOut != null){ fsOut.Close(); File.Delete(fsOut.Name); }
			}
			catch (IOException ioe)
			{
				if(traces)et.Trace(indent, "DecryptFile() caught an IOException ", ioe.Message.ToString());
				if(fsIn != null)fsIn.Close();
				if(fsOut != null){ fsOut.Close(); File.Delete(fsOut.Name); }
			}
			catch (CryptographicException ce)
			{
				if(traces)et.Trace(indent, "DecryptFile() caught a CryptographicException ", ce.Message.ToString());
				// fsIn is assigned before any crypto object is made, so it is non-null whenever
				// this handler runs.
				fsIn.Close();
				if(fsOut != null){ fsOut.Close(); File.Delete(fsOut.Name); }
			}
		}

		/// <summary>
		/// Builds the encrypted name from the last path segment: the extension's dot becomes "_"
		/// and ".cry" is appended. "C:\docs\report.v2.txt" gives "report.v2_txt.cry". The result
		/// carries no folder.
		/// </summary>
		private void OutputFileNameEn()
		{
			int lastseparator = 0;
			int namestart = 0;
			
			// Same last-occurrence loop as in GetWatchFolder, here finding the last directory
			// separator.
			while(unencryptedfilename.IndexOf(Path.DirectorySeparatorChar, namestart) !=-1)
			{
				lastseparator = unencryptedfilename.IndexOf(Path.DirectorySeparatorChar, namestart);
				namestart = lastseparator +1;
			}
			string foutput = unencryptedfilename.Substring(lastseparator+1);
			int extdot = foutput.LastIndexOf('.');	// only the extension's dot, so that the name comes back as it was
			if(extdot >= 0)foutput = foutput.Remove(extdot, 1).Insert(extdot, "_");
			encryptedfilename = foutput+".cry";
			
			if(traces)et.Trace("OutputFileNameEn: ", encryptedfilename);
		}
		/// <summary>
		/// Reverses OutputFileNameEn: it drops the last four characters and the folder part, then
		/// turns the last "_" back into a dot. "D:\w\report.v2_txt.cry" gives "report.v2.txt".
		/// </summary>
		private void OutputFileNameDe()
		{
			if(traces)et.Trace("OutputFileNameDe", "Entering module");

			int lastseparator = 0;
			int namestart = 0;
			
			while(encryptedfilename.IndexOf(Path.DirectorySeparatorChar, namestart) !=-1)
			{
				lastseparator = encryptedfilename.IndexOf(Path.DirectorySeparatorChar, namestart);
				namestart = lastseparator +1;
			}

			if(traces)et.Trace(indent, "OutputFileNameDe is transposing filename chars for", encryptedfilename);
			// An empty name skips the work. A name shorter than four characters makes Substring
			// throw, which is caught and traced, and unencryptedfilename keeps its previous value.
			if(encryptedfilename.Length > 0)
			{
				try
				{
					// The last four characters are removed whatever they are, without checking
					// that they read ".cry".
					string foutput = encryptedfilename.Substring(0,(encryptedfilename.Length - 4));
					// namestart was found on the full name. Trimming only from the end keeps it a
					// valid index unless a separator lies in the last four characters.
					foutput = foutput.Substring(namestart);
					int extmark = foutput.LastIndexOf('_');	// the extension's dot, as OutputFileNameEn marked it
					unencryptedfilename = extmark < 0 ? foutput : foutput.Remove(extmark, 1).Insert(extmark, ".");
				}
				catch(ArgumentOutOfRangeException aoor)
				{
					if(traces)et.Trace("ArgumentOutOfRangeException for encryptedfilename", aoor.Message.ToString());
				}
			}
			if(traces)et.Trace(indent, "OutputFileNameDe: ", unencryptedfilename);
		}

		/// <summary>
		/// Encrypts a string through StringEncDec with a fixed parameter set, using DeviceID as the
		/// pass phrase.
		/// </summary>
		public string Encode(string cleartext)
			{
			string PlainText = cleartext;
			string PassPhrase = DeviceID;
			// Salt, hash name, iteration count, IV and key size must match Decode exactly, which
			// passes the same set. Change them in both places or in neither.
			string SaltValue  = "JalveVo";
			string HashAlgorithm = "SHA1";
			int PasswordIterations = 2;
			string InitVector = "fafafafafafafafa";    // must be 16 bytes
			int KeySize = 256;

			string CipherText = StringEncDec.Encrypt(PlainText,
				PassPhrase,
				SaltValue,
				HashAlgorithm,
				PasswordIterations,
				InitVector,
				KeySize);
			return(CipherText);
		}
		/// <summary>
		/// Inverse of Encode, passing the same DeviceID pass phrase and fixed parameters to
		/// StringEncDec.Decrypt.
		/// </summary>
		public string Decode(string ciphertext)
		{
			string CipherText = ciphertext;
			string PassPhrase = DeviceID;
			string SaltValue  = "JalveVo";
			string HashAlgorithm = "SHA1";
			int PasswordIterations = 2;
			string InitVector = "fafafafafafafafa";    // must be 16 bytes
			int KeySize = 256;

			// The ciphertext parameter itself is passed on. The local CipherText copy is not used.
			string PlainText = StringEncDec.Decrypt(ciphertext,
				PassPhrase,
				SaltValue,
				HashAlgorithm,
				PasswordIterations,
				InitVector,
				KeySize);
			return(PlainText);
		}

	}
}
