/*
 * Handles a file that has appeared in the watched folder. It sorts the path by the extension
 * marker it contains, adds existing monitored files to the watch list, and then runs one of three
 * exchange steps. A ".cry0" file is decrypted with a key taken from its own name, and its fields
 * go to a ChallengeResponse dialog. A ".cry2" file is decrypted the same way and then leads to
 * choosing, locking and mailing a vault file back to the sender. A ".cry3" file is decrypted with
 * a key taken from DeviceID after a password check, and the result is placed in the watch folder
 * as a plain file. The steps share Form1 fields such as encryptedfilename, unencryptedfilename,
 * TripleDES and the default directory strings, and they set the process-wide current directory so
 * that relative file names land where the later steps expect them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Management;
using System.IO;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Net.Mail;
using System.Net;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Windows;
using System.Security;
using System.Runtime.InteropServices;

namespace IXVETRA
{
    public partial class Form1 : Form
    {


        /// <summary>
        /// Entry point for one watched path, which is expected to be a file path that GSNAP can
        /// split into a folder and a short name. It returns early for vault ".cry" files, for files
        /// whose short name already exists in defaultTripleDESworkdir, and on several
        /// cancellations. An existing monitored file is first added to a list, and then any of the
        /// three marker branches whose marker the path contains runs in turn.
        /// </summary>
        public void ProcessFile(string path)
        {
            if (traces) et.Trace("ProcessFile entry with:", path);
            // The ".cry0", ".cry2" and ".cry3" tests must come before the bare ".cry" test,
            // because Contains(".cry") is true for all of them. A path such as "x.cry", "x.cry1"
            // or "x.crypt" falls through to the reject branch. Contains searches the whole path,
            // so a folder name holding a marker also counts.
            if (path.Contains(".cry0"))
            {
                if (traces) et.Trace(indent, "discovered challenge to authenticate:", path);
            }
            else
                if (path.Contains(".cry2"))
                {
                    if (traces) et.Trace(indent, "discovered response to challenge to authenticate:", path);
                }

                else
                    if (path.Contains(".cry3"))
                    {
                        if (traces) et.Trace(indent, "discovered secure file transfer file:", path);
                    }
                    else
                        if (path.Contains(".cry"))
                        {
                            if (traces) et.Trace(indent, "reject processing of vault encrypted file:", path);
                            // Returning here keeps vault-encrypted files out of both lists and out
                            // of every exchange step below.
                            return;
                        }
                        else
                        {
                            if (traces) et.Trace(indent, "processing file:", path);
                        }

            // GSNAP returns one string in the form "folder|shortname". The tracing flag is passed
            // along so GSNAP can write its own traces.
            GSNAP gsnap = new GSNAP();
            string[] subs = new string[2];
            string gsnapvalues = gsnap.GetShortNameAndPath(path,traces);

            // Split replaces the two-element array allocated above. subs[0] becomes the folder and
            // subs[1] the bare file name, which later supplies both the sent time stamp and the
            // target name in the work directory. A returned string with no '|' gives a one-element
            // array, and reading subs[1] then throws.
            subs = gsnapvalues.Split('|');

            string folder = subs[0];
            // A file in the work directory with the same short name marks a challenge that this
            // device sent and still holds, so the incoming copy is deleted instead of being
            // answered. This check runs for every extension, not only ".cry0", and it shows its
            // message box whether or not tracing is on.
            string issuedchallengepath = Path.Combine(defaultTripleDESworkdir, subs[1]);
            if (System.IO.File.Exists(issuedchallengepath))
            {
                MessageBox.Show("This is a challenge issued from this device.  Processing will not continue and challenge will be cancelled.", "Problem encountered", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try
                {
                    // A failed deletion is visible only when traces is set. The method returns
                    // either way, so the file may stay in the watch folder.
                    System.IO.File.Delete(path);
                }
                catch (Exception e2)
                {
                    if (traces) MessageBox.Show("This challenge could not be deleted from WatchFolder.", "Problem encountered", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (traces) et.Trace("Processing .CRY0 - ERROR", e2.Message.ToString());
                }
                return;
            }

            // Finds the first folder level below defaultfolder. Example: with defaultfolder
            // "D:\Watch" and folder "D:\Watch\Alpha\Beta", Replace gives "\Alpha\Beta", dropping
            // the leading separator gives "Alpha\Beta", and IndexOf returns 5. Replace removes
            // every occurrence of the defaultfolder text, not only a leading one.
            string intextstripped = folder.Replace(defaultfolder.ToString(), "");
            if (intextstripped != "")
            {
                if (intextstripped.Substring(0, 1) == Path.DirectorySeparatorChar.ToString()) intextstripped = intextstripped.Remove(0, 1);
            }
            // i must be above 0 for a subfolder name to exist. For the watch folder itself, or a
            // single level such as "Alpha", no separator is found, i is -1, and foundintextchange
            // stays null.
            int i = intextstripped.IndexOf(Path.DirectorySeparatorChar);
            string foundintextchange = null;
            if (i > 0)
            {
                foundintextchange = intextstripped.Substring(0, i);
            }
            if (foundintextchange != null)
            {
                if (foundintextchange.Contains(Path.DirectorySeparatorChar.ToString())) foundintextchange = foundintextchange.Replace(Path.DirectorySeparatorChar.ToString(), "");
            }


            // Everything from here to the matching else runs only while the file still exists,
            // including all three exchange branches. A vanished path is only removed from the
            // lists.
            if (File.Exists(path))
            {
                if (traces) et.Trace(indent, "verified existence and now processing file: ", path);
                // The short-name trace is written only when NotInScan is true, in addition to the
                // full-path trace above.
                if (NotInScan) if (traces) et.Trace(indent, "ProcessFile: ",GetShortFileName(path)); 
               

                // IsWatched decides whether the file belongs in a list at all. A path already in
                // MainWatchList or FavoritesList is not added a second time.
                if (this.IsWatched(path))
                {
                    if (traces) et.Trace(indent, "ProcessFile - file is monitored", path);
                    if ((MainWatchList.Items.Contains(path)))
                    {
                        if (traces) et.Trace(indent, "ProcessFile", "File already in WatchList");
                    }
                    else if ((FavoritesList.Items.Contains(path)))
                    {
                        if (traces) et.Trace(indent, "ProcessFile", "File already in Favorites List");
                        if ((MainWatchList.Items.Contains(path))) MainWatchList.Items.Remove(path);
                    }
                    else
                    {
                        if (traces) et.Trace(indent, "ProcessFile", "adding to WatchList");
                        try
                        {
                            // The true argument adds the entry with its check box set. Both caught
                            // exceptions are only traced, so processing carries on without the
                            // list entry.
                            MainWatchList.Items.Add(path, true);
                        }
                        catch (InvalidEnumArgumentException ie)
                        {
                            if (traces) et.Trace("Caught InvalidEnumArgumentException", ie.Message.ToString());
                        }
                        catch (ArgumentOutOfRangeException ag0)
                        {
                            if (traces) et.Trace("Caught ArgumentOutOfRangeException",ag0.Message.ToString());
                        }
                    }

                }
                else { if (traces) et.Trace(indent, "File NOT monitored, not put in any list", path); }

            // The issued-challenge test is repeated with the same path and work directory. A
            // ".cry0" file that matches is deleted from the watch folder before any decryption
            // starts.
            if (path.Contains(".cry0"))
            {
                issuedchallengepath = Path.Combine(defaultTripleDESworkdir, subs[1]);
                if (System.IO.File.Exists(issuedchallengepath))
                {
                    if (traces) MessageBox.Show("This is a challenge issued from this device.  Processing will not continue and challenge will be deleted from WatchFolder.", "Problem encountered", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch (Exception e2)
                    {
                        if (traces) MessageBox.Show("This challenge could not be deleted.", "Problem encountered", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        if (traces) et.Trace("Processing .CRY0 - ERROR", e2.Message.ToString());
                    }
                    return;
                }

                if (traces) et.Trace(".CRY0 PROCESSING for", path);
                string senttimestamp, timestamp;
                // The short name carries both the marker and the key. For example,
                // "abcd1234xyz.cry0" loses its last five characters, ".cry0", and leaves
                // "abcd1234xyz". That becomes the plain-text file name, and its first eight
                // characters, "abcd1234", form the key.
                senttimestamp = subs[1];
                if (traces) et.Trace(indent, "senttimestamp is", senttimestamp);
                timestamp = senttimestamp.Substring(0, senttimestamp.Length - 5);
                if (traces) et.Trace(indent, "timestamp is", timestamp);
                // Making the work directory current is what puts unencryptedfilename, a bare name,
                // into defaultTripleDESworkdir when the output stream is created below. The change
                // applies to the whole process, not just this method.
                System.IO.Directory.SetCurrentDirectory(defaultTripleDESworkdir);
                if (traces) et.Trace(indent, "current working dir is", defaultTripleDESworkdir);
                string targetdest;
                // The received file keeps its full name, marker included, inside the work
                // directory. That copy is what gets decrypted and later shredded.
                targetdest = Path.Combine(defaultTripleDESworkdir, senttimestamp);
                if (traces) et.Trace(indent, "targetdest is", targetdest);
                string filetomove;
                filetomove = path;
                if (traces) et.Trace(indent, "file to move is", filetomove);
                // An older copy under the same name must go first, because File.Move fails when
                // its destination exists. Each failed Delete waits 250 ms. The loop gives up once
                // repct passes 8, which means after nine failed attempts and about 2.25 seconds of
                // waiting, and the move below is then tried anyway.
                if (System.IO.File.Exists(targetdest))
                {
                    if (traces) et.Trace(indent, "prior to delete, verified existence of", targetdest);
                    bool goodcopy = false;

                    int repct = 0;
                    while (!goodcopy)
                    {
                        
                        try
                        {
                            System.IO.File.Delete(targetdest);
                            if (traces) et.Trace(indent,"Attempt "+repct.ToString()+" to delete: ", targetdest); // instrumentation
                            goodcopy = true;			//exit on first success
                        }
                        catch (Exception ie)
                        {
                            if (traces) et.Trace(indent, "Attempt "+repct.ToString()+" FAILED to delete " + targetdest, ie.Message.ToString()); // instrumentation

                            // The sleep gives whatever holds the file a chance to release it
                            // before the next attempt.
                            Thread.Sleep(250);
                            repct += 1;
                            if (repct > 8)
                            {
                                goodcopy = false;
                                break;
                            }
                        }
                    }
                        if (goodcopy == false)
                        {
                            if (traces) et.Trace(indent, "could not delete after 8 repitions", targetdest);
                        }

                }
                if (traces) et.Trace(filetomove+"is being copied to", targetdest);

                // The move uses the same retry pattern: up to nine attempts, 250 ms apart. If
                // every attempt fails, the file stays in the watch folder and targetdest does not
                // exist, so opening it for decryption raises an IOException that is caught below.
                bool gooddest=false;
                int mcount=0;
                while (!gooddest)
                {
                    try
                    {
                        System.IO.File.Move(filetomove, targetdest);
                        if (traces) et.Trace("\t moved " + filetomove, "to " + targetdest);
                        gooddest = true;
                    }
                    catch (Exception ie)
                    {
                        if (traces) et.Trace(indent, "FAILED to move " + filetomove, ie.Message.ToString());
                        System.Threading.Thread.Sleep(250);
                        mcount+=1;
                        if (mcount > 8)
                        {
                            gooddest = false;
                            break;
                        }

                    }
                        if (gooddest == false)
                        {
                            if (traces) et.Trace(indent, "could not move after 8 repitions", targetdest);
                           
                        }
                }

                // Messagebox to show processing is beginning, just informational
                DialogResult result1 = DialogResult.None;

                // The credential decryption and the ChallengeResponse dialog run only on an OK
                // result. Any other result leaves the moved file in the work directory, and the
                // user is told the challenge will be handled later.
                result1 = MessageBox.Show("A set of credentials was detected in your Watch Folder.\nThey were moved to your vault for safekeeping.\n",
                   "A request for you to accept a secure file has been detected.  Automated response procedures will be initiated.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result1 == DialogResult.OK)
                {
                    // unencryptedfilename is a bare name here, so the plain text is written into
                    // the current directory, which is the work directory. encryptedfilename is the
                    // full path of the moved copy.
                    unencryptedfilename = timestamp;
                    if (traces) et.Trace(indent, "unencrypted file name is ", unencryptedfilename);
                    encryptedfilename = targetdest;
                    if (traces) et.Trace(indent, "encryptedfilename is ", encryptedfilename);
                    if (traces) et.Trace(indent, "DecryptCredentials ", "Attempting to read encrypted data");
                    System.Text.UnicodeEncoding UE = new System.Text.UnicodeEncoding();

                    // UnicodeEncoding writes two bytes per character, so eight characters give a
                    // 16-byte array, which is a valid TripleDES key length. The same array is
                    // passed as both the key and the IV to CreateDecryptor. The name needs at
                    // least eight characters before the marker, or Substring throws before the try
                    // block is reached.
                    byte[] key = UE.GetBytes(timestamp.Substring(0, 8));    //get key bytes from timestamp

                    if (traces) et.Trace(indent, "DecryptCredentials ", "Got the decrypt key");

                    FileStream FS = null, FW = null;
                    try
                    {
                        // FS and FW start as null so each handler can tell which streams were
                        // opened. On any of the four caught errors, the input is closed and the
                        // partial plain-text output is closed and deleted. That makes the
                        // File.Exists test below false, so the dialog is skipped.
                        FS = new FileStream(encryptedfilename, FileMode.Open);

                        TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();

                        if (traces) et.Trace(indent, "DecryptCredentials ", "Creating 3DES crypto filestream");
                        CryptoStream CFS = new CryptoStream(FS, DES.CreateDecryptor(key, key), CryptoStreamMode.Read);

                        if (traces) et.Trace(indent, "DecryptFile using TripleDES algorithm, keysize of ", DES.KeySize.ToString()); // instrumentation

                        // FileMode.Create overwrites a plain-text file left under the same name.
                        FW = new FileStream(unencryptedfilename, FileMode.Create);



                        if (traces) et.Trace(indent, "DecryptCredentials ", "writing cleartext data");

                        int data;
                        // ReadByte returns -1 at the end of the decrypted stream. A wrong key or
                        // damaged padding shows up as a CryptographicException during these reads
                        // or when the stream is closed.
                        while ((data = CFS.ReadByte()) != -1)
                            FW.WriteByte((byte)data);

                        // FW is closed first so the plain text is flushed to disk before the
                        // reading streams are closed.
                        if (traces) et.Trace(indent, "DecryptCredentials ", "closing filestreams");
                        //Close the set of filestreams
                        FW.Close();
                        CFS.Close();
                        FS.Close();
                        if (traces) et.Trace(indent, "DecryptCredentials ", "all filestreams closed");

                    }
                    catch (UnauthorizedAccessException UAE)
                    {
                        if (traces) et.Trace(indent, "DecryptCredentials () caught an UnauthorizedAccessException ", UAE.Message.ToString());
                        if (FS != null) FS.Close();
                        // FW.Name is the path the output stream was opened with, so the delete
                        // removes exactly the partial file created above.
                        if (FW != null) { FW.Close(); File.Delete(FW.Name); }
                    }
                    catch (ArgumentException ARE)
                    {
                        if (traces) et.Trace(indent, "DecryptCredentials () caught an ArgumentException ", ARE.Message.ToString());
                        if (FS != null) FS.Close();
                        if (FW != null) { FW.Close(); File.Delete(FW.Name); }
                    }
                    catch (IOException e)
                    {
                        if (traces) et.Trace(indent, "DecryptCredentials () caught an IOException ", e.Message.ToString());
                        if (FS != null) FS.Close();
                        if (FW != null) { FW.Close(); File.Delete(FW.Name); }
                    }
                    catch (CryptographicException CE)
                    {
                        if (traces) et.Trace(indent, "DecryptCredentials () caught a CryptographicException ", CE.Message.ToString());
                        FS.Close();
                        if (FW != null) { FW.Close(); File.Delete(FW.Name); }
                    }


                    if (traces) et.Trace(indent, "DecryptCredentials ", "beginning extraction of sender data");

                    // Only the first line of the plain text is read. It must hold at least six
                    // '|'-separated fields, or indexing decactdata throws an
                    // IndexOutOfRangeException that propagates out of ProcessFile. An empty file
                    // gives a null line, and Split then throws.
                    if (System.IO.File.Exists(unencryptedfilename))
                    {
                        if (traces) et.Trace(indent, "FILE EXISTS, opening ", unencryptedfilename);
                        System.IO.StreamReader sr = new System.IO.StreamReader(unencryptedfilename);
                        string ecdata = sr.ReadLine();
                        if (traces) et.Trace(indent, "Challenger credential data on READ: ", ecdata);
                        sr.Close();
                        string[] decactdata = ecdata.Split('|');


                        string hscchallengename = decactdata[0];					// name of entity issuing challenge
                        string hscchallengecontact = decactdata[1];				// email of entity issuing challenge
                        string hscchallengemachine = decactdata[2];				// deviceid of entity issuing challenge
                        string encscchallengerndtext = decactdata[3];				// random encoded string of entity issuing challenge
                        string encscdatafromchallenger = decactdata[4];			// encoded data sent by entity issuing challenge
                        string encscstampedutcfromchallenger = decactdata[5];		// encoded UTC time stamp of entity issuing challenge 

                        // The respondent data is this device's emailSettings string followed by
                        // the challenger's encoded UTC stamp. After the split, the stamp is always
                        // the last element, and the earlier elements are whatever '|'-separated
                        // fields emailSettings holds.
                        string atempdecdata = emailSettings + "|" + encscstampedutcfromchallenger;
                        if (traces) et.Trace(indent, "Respondant email data ", atempdecdata);
                        string[] decdata = atempdecdata.Split('|');

                        if (traces) et.Trace("Initiating ChallengeResponse call ", "");
                        // ChallengeResponse receives this device's DeviceID, the six raw
                        // challenger fields, the data built above and the key-bearing timestamp.
                        // Its dialog result alone decides which message the user sees.
                        ChallengeResponse cr = new ChallengeResponse(DeviceID,decactdata, decdata, timestamp, SSLValue,traces, debugflag);

                        DialogResult result2 = cr.ShowDialog();
                        if (result2 == DialogResult.OK)
                        {
                            if (traces) et.Trace(indent, "response sent: ", "SUCCESS"); // instrumentation
                            MessageBox.Show("Response was successful.", "Successful Response", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {	// instrumentation
                            if (traces) et.Trace(indent, "response sent: ", "FAIL"); // instrumentation
                            MessageBox.Show("Response processing failed.", "Unsuccessful Response to Challenge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                   


                    // This is where we can shred the incoming unencrypted processing files
                    if (traces) et.Trace("Shredder call for ", unencryptedfilename);
                    // The decrypted credentials and the encrypted copy in the work directory are
                    // both shredded once the dialog is done. This happens whether the dialog
                    // succeeded or failed, and also when the plain text was never produced.
                    // ShredFile reports its outcome as a bool, which is only traced.
                    Shredder s = new Shredder();
                    bool sr1;
                    sr1 = s.ShredFile(unencryptedfilename,traces);
                    if (sr1)
                    {
                        if (traces) et.Trace(indent, "Back from shredder OK for", unencryptedfilename);
                    }
                    else
                            if (traces) et.Trace(indent, "Back from shredder NOT OK for", unencryptedfilename);
                    if (traces) et.Trace("Shredder called for", targetdest);
                    sr1 = s.ShredFile(targetdest,traces);
                    if (sr1)
                    {
                        if (traces) et.Trace(indent, "Back from shredder OK for ", targetdest);
                    }
                    else
                    {
                        if (traces) et.Trace(indent, "Back from shredder NOT OK for ", targetdest);
                    }
                }
                else
                {
                    if (traces) et.Trace("Dialog Result NOT OK for response to .cry0 file ",targetdest);
                    MessageBox.Show("You will be prompted to respond to this challenge at a later time.", "Challenge was not processed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }

            // A ".cry2" file is an encrypted reply to a challenge sent from here. It is handled
            // like ".cry0" up to decryption, and then leads to sending a vault file back to the
            // party named in the reply.
            if (path.Contains(".cry2"))
            {
                if (traces) et.Trace(".CRY2 file detected ",path);
                string senttimestamp, timestamp;
                senttimestamp = subs[1];
                if (traces) et.Trace(indent, "senttimestamp", senttimestamp); // instrumentation
                // As with ".cry0", the last five characters are the marker. What remains is the
                // plain-text name, and its first eight characters are the key.
                timestamp = senttimestamp.Substring(0, senttimestamp.Length - 5);
                if (traces) et.Trace(indent, "timestamp",timestamp); // instrumentation

                string outfilename;
                outfilename = timestamp;
                if (traces) et.Trace(indent, "outfilename is", outfilename); // instrumentation
                // The work directory is made current so the plain text, opened under the bare name
                // held in timestamp, is written there.
                System.IO.Directory.SetCurrentDirectory(defaultTripleDESworkdir);
                if (traces) et.Trace(indent, "working directory set to", defaultTripleDESworkdir);
                string targetdest;
                targetdest = Path.Combine(defaultTripleDESworkdir, senttimestamp);

                if (traces) et.Trace(indent, "targetdest is", targetdest); // instrumentation
                string filetomove;
                filetomove = path;
                if (traces) et.Trace(indent, "filetomove is", filetomove); // instrumentation
                // Here an existing target is deleted once, with no retry, and an exception from
                // that Delete leaves ProcessFile. A failed move is traced and shown only when
                // traces is set, and processing continues to the prompt below.
                if (System.IO.File.Exists(targetdest))
                {
                    System.IO.File.Delete(targetdest);
                    if (traces) et.Trace(indent, "deleted existing file", targetdest);
                }
                                if (traces) et.Trace(indent, "Attempting to move " + filetomove, "to " + targetdest);
                try
                {
                    System.IO.File.Move(filetomove, targetdest);
                    if (traces) et.Trace(indent, "moved " + filetomove, "to " + targetdest);
                }
                catch (Exception e)
                {
                    if (traces) 
                    {et.Trace(indent, "Failed to move " + filetomove, "to " + targetdest);
                    MessageBox.Show(e.Message.ToString(), "Failed to move " + filetomove, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }



                // Messagebox to show processing is beginning, just informational
                DialogResult result1 = DialogResult.None;


                result1 = MessageBox.Show("A response to your request to accept a file has been received.  Processing will automatically continue.",
                   "Response has been received", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result1 == DialogResult.OK)
                {		//begin gui
                    if (traces) et.Trace(indent, "begin processing of credentials with unencryptedfilename of", timestamp); // instrumentation
                    unencryptedfilename = timestamp; 		//file without .cry2 extension
                    encryptedfilename = targetdest;  		//file with .cry2 extension
                    if (traces) et.Trace(indent, "encrypted filename will be", encryptedfilename); // instrumentation
                    if (traces) et.Trace(indent, "Processing response to challenge", "Attempting to read encrypted data");
                    System.Text.UnicodeEncoding UE = new System.Text.UnicodeEncoding();

                    byte[] key = UE.GetBytes(timestamp.Substring(0, 8));    //get key bytes from timestamp

                    if (traces) et.Trace(indent, "Processing response to challenge ", "Got the decrypt key");

                    FileStream FS = null, FW = null;
                    try
                    {
                        // The key and stream steps match the ".cry0" branch. In this branch only
                        // the CryptographicException handler closes FS and deletes the partial
                        // output; the other three handlers only trace.
                        FS = new FileStream(encryptedfilename, FileMode.Open);
                        if (traces) et.Trace(indent, "opened filestream", encryptedfilename); // instrumentation
                        TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();

                        if (traces) et.Trace(indent, "Processing response to challenge ", "Creating 3DES crypto filestream");
                        CryptoStream CFS = new CryptoStream(FS, DES.CreateDecryptor(key, key), CryptoStreamMode.Read);

                        if (traces) et.Trace(indent, "Processing response to challenge using TripleDES algorithm, keysize of ", DES.KeySize.ToString()); // instrumentation

                        FW = new FileStream(unencryptedfilename, FileMode.Create);



                        if (traces) et.Trace(indent, "Processing response to challenge ", "writing cleartext data");

                        int data;
                        // The byte-by-byte copy writes the decrypted content exactly as it comes
                        // out of the CryptoStream.
                        while ((data = CFS.ReadByte()) != -1)
                            FW.WriteByte((byte)data);

                        if (traces) et.Trace(indent, "Processing response to challenge ", "closing filestreams");
                        //Close the set of filestreams
                        FW.Close();
                        CFS.Close();
                        FS.Close();
                        if (traces) et.Trace(indent, "Processing response to challenge ", "all filestreams closed");

                    }
                    catch (UnauthorizedAccessException UAE)
                    {
                        if (traces) et.Trace(indent, "Processing response to challenge () caught an UnauthorizedAccessException ", UAE.Message.ToString());
                    }
                    catch (ArgumentException ARE)
                    {
                        if (traces) et.Trace(indent, "Processing response to challenge () caught an ArgumentException ", ARE.Message.ToString());
                    }
                    catch (IOException e)
                    {
                        if (traces) et.Trace(indent, "Processing response to challenge () caught an IOException ", e.Message.ToString());
                    }
                    catch (CryptographicException CE)
                    {
                        if (traces) et.Trace(indent, "Processing response to challenge () caught a CryptographicException ", CE.Message.ToString());
                        FS.Close();
                        if (FW != null) { FW.Close(); File.Delete(FW.Name); }
                    }

                    if (traces) et.Trace(indent, "Processing RESPONDANT credentials from ", unencryptedfilename);

                    // The decrypted reply is read only if the plain-text file exists. Otherwise
                    // the user is told the challenge will be handled later, and the branch goes on
                    // to reload its settings.
                    if (System.IO.File.Exists(unencryptedfilename))
                    {
                        System.IO.StreamReader sr = new System.IO.StreamReader(unencryptedfilename);
                        string ecdata = sr.ReadLine();
                        if (traces) et.Trace(indent, "unencrypted data from RESPONDANT", ecdata);
                        sr.Close();

                        // The reply needs at least six '|'-separated fields, as the ".cry0"
                        // credentials do. The sixth, scchallengeutcstmp, is what Lock2Send later
                        // receives.
                        string[] decactdata = ecdata.Split('|');


                        string respondantname = decactdata[0];		//name of responding device
                        string respondantcontact = decactdata[1];		//email of responding contact
                        string respondantmachine = decactdata[2];		//deviceid of responding device
                        string scchallengerndtext = decactdata[3];	//random encoded string of entity issuing challenge
                        string scchallengefromrespondant = decactdata[4];	//encoded data sent by entity issuing challenge
                        string scchallengeutcstmp = decactdata[5];	//UTC time stamp

                        // decdata is built the same way as for ".cry0", with the stamp as its last
                        // element.
                        string atempdecdata = emailSettings + "|" + scchallengeutcstmp;

                        if (traces) et.Trace(indent, "tempemail settings ", atempdecdata); // instrumentation


                        string[] decdata = atempdecdata.Split('|');


                        // The first field of the reply is shown to the user as the party the file
                        // will be sent to.
                        MessageBox.Show("The response to your request to accept a secure file was processed successfully.\n\nNext, you will choose the file to send to " + decactdata[0] + ".", "Response to accept file was OK");





                        // workbackupdir is taken from defaultfolder before LoadRegSettings runs.
                        // After that call, the three vault directory strings are rebuilt under
                        // root from the TripleDES flag, so the file dialog opens in the vault that
                        // matches the current algorithm.
                        string workbackupdir = defaultfolder.ToString();
                        if (traces) et.Trace(indent, "backupfolder set to ", workbackupdir);
                        LoadRegSettings();  //reset controls


						defaultvaultdir.Remove (0,defaultvaultdir.Length);
						defaultworkdir.Remove(0,defaultworkdir.Length);
						defaultfavdir.Remove(0,defaultfavdir.Length);

                        // Example: with TripleDES true, the vault is root\My Vault\TripleDESVault,
                        // with "~work" and "fav" beneath it. With TripleDES false, the same layout
                        // sits under AESVault.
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

                        encryptedfilename = "";
                        OpenFileDialog openfiledialog = new OpenFileDialog();


                        // Only one file can be chosen, and the filter lists ".cry" vault files.
                        // Cancelling skips the mail entirely, writes an audit entry, and returns
                        // before the settings reload at the end of this branch.
                        openfiledialog.FileName = "";
                        openfiledialog.ShowHelp = true;
                        openfiledialog.Multiselect = false;
                        openfiledialog.DefaultExt = "encrypted files | *.cry";
                        openfiledialog.Filter = "encrypted files | *.cry";
                        openfiledialog.InitialDirectory = defaultvaultdir;
                        openfiledialog.Title = "Select a file to transmit securely.";
                        if (traces) et.Trace(indent, "OpenFileDialog parms set for: ", defaultvaultdir);
                        if (traces) et.Trace(indent, "OpenFileDialog call for: ", defaultvaultdir);
                        // The dialog opens in defaultvaultdir as rebuilt above.
                        DialogResult dresult = openfiledialog.ShowDialog();

                        if (dresult == DialogResult.OK)
                        {
                            if (traces) et.Trace(indent, "Return OK from OpenFileDialog call for: ", defaultvaultdir);
                            encryptedfilename = "";
                            // password is set from IXVETRAPassword before UnLockAFile runs. The
                            // lines after it read the unencryptedfilename and newpath fields as
                            // they stand once UnLockAFile and Lock2Send return, so these calls
                            // have to stay in this order.
                            password = IXVETRAPassword.ToString();

                            string[] fnames = openfiledialog.FileNames;
                            if (traces) et.Trace("USER chose file to transmit:", fnames[0].ToString());
                            UnLockAFile(fnames[0].ToString());
                            if (traces) et.Trace("back from UnLockAFile for ", fnames[0].ToString());


                            // The unlocked file is looked for in defaultfolder under the name now
                            // held in unencryptedfilename. fname2lock first gets a work-directory
                            // path, which is replaced by newpath once Lock2Send has run.
                            string fnameunlocked = Path.Combine(defaultfolder.ToString(), unencryptedfilename);
							                            
                            if (traces) et.Trace(indent, "Process .cry2 file, sending unsecured file named ", fnameunlocked);
                            string fname2lock = Path.Combine(defaultTripleDESworkdir, unencryptedfilename);
                            
                            if (traces) et.Trace(indent, "Process .cry2 file, securing file to send as ", fnameunlocked);
                            System.IO.Directory.SetCurrentDirectory(defaultTripleDESworkdir);
                            if (traces) et.Trace(indent, "SetCurrentDir to ", defaultTripleDESworkdir);
                            if (traces) et.Trace(indent, "calling Lock2Send with " + fnameunlocked, scchallengeutcstmp);
                            // Lock2Send receives the unlocked path and the stamp from the sixth
                            // field of the reply. The work directory is made current just before
                            // the call.
                            Lock2Send(fnameunlocked, scchallengeutcstmp);
                            fname2lock = newpath.ToString();
                            if (traces) et.Trace(indent, "Process .cry2 file, locked file to mail is ",fname2lock);
                            if (traces) et.Trace(indent, "Process File, processing .cry2 file", "getting ready to mail secure file");

                            // The To address comes from the first field of the reply, and the CC
                            // from the second. The sender and the login come from emailAddress and
                            // emailPwd.
                            MailMessage mymail = new MailMessage();
                            string RecipientEmailAddress;
                            RecipientEmailAddress = decactdata[0];
                            if (traces) et.Trace(indent, "RecipientEmailAddress", RecipientEmailAddress);
                            string RecipientccAddress;
                            RecipientccAddress = decactdata[1];
                            if (traces) et.Trace(indent, "RecipientccAddress", RecipientccAddress);
                            mymail.From = new MailAddress(emailAddress);
                            if (traces) et.Trace(indent, "MAIL FROM: ", emailAddress);
                            mymail.To.Add(RecipientEmailAddress.ToString());
                            if (traces) et.Trace(indent, "MAIL TO: ", RecipientEmailAddress);

                            if (RecipientccAddress != null) mymail.CC.Add(RecipientccAddress.ToString());
                            if (traces) et.Trace(indent, "MAIL CC TO: ", RecipientccAddress);

                            mymail.Subject = "Secure File Transmission";
                            mymail.Body = "In order to use this secured file sent from " + emailAddress + ", you must save the enclosed attachment to your desktop then drag it to the IXVETRA Vault. You will be given additional instructions as soon as the file is detected. ";
                            // The attachment is added only if the locked file exists. Without it,
                            // the message is still sent with only its body text.
                            if (System.IO.File.Exists(fname2lock))
                            {
                                if (traces) et.Trace(indent, "Process File, mailing attachment of .cry2 file", fname2lock);
                                Attachment attachment = new Attachment(fname2lock);
                                mymail.Attachments.Add(attachment);						//attach the file to the message
                            }
                            // The server and port come from smtpbox and smtpport. EnableSsl
                            // follows SSLValue, and the given credentials replace the default
                            // ones.
                            SmtpClient smtp = new SmtpClient(smtpbox, Convert.ToInt32(smtpport));	//setup for the smtp server to be used
                            NetworkCredential nc = new NetworkCredential(emailAddress, emailPwd);

                            smtp.UseDefaultCredentials = false;
                            smtp.Credentials = nc;
                            smtp.EnableSsl = SSLValue;
                           
                                if (traces) et.Trace(indent, "attempting to send secured .cry2 file", fname2lock);
                                try
                                {
                                        // SendAsync returns at once. The loop below waits for
                                        // mailSent to become true, which nothing in this method
                                        // sets, so the wait relies on code outside it such as the
                                        // SendCompletedCallback handler registered here. mailSent
                                        // is cleared first so a value left from an earlier send
                                        // cannot end the wait early.
                                        smtp.SendCompleted +=new SendCompletedEventHandler(SendCompletedCallback);
                                        string userState = "Sending secure file";
                                        mailSent = false;
                                        smtp.SendAsync(mymail, userState);
                                        ProgressForm PF1 = new ProgressForm();
                                        PF1.SetupAndShow(this, "Sending Secure File...", true,true);
                                        // p grows by 0.5 on each pass, and each pass sleeps 25 ms.
                                        // It passes 99 on the 199th pass, at p = 99.5, after
                                        // roughly five seconds plus drawing time, and the send is
                                        // then cancelled.
                                        double p = 0.0;
                                        double increment = (0.50);
                                        bool owncancel = false;
									    while (!mailSent)
                                        {
                                            // ShowProgress takes a fraction, so p is divided by
                                            // 100. The label is "Initializing..." for 1 < p < 25,
                                            // "Verifying..." up to 50, "Contacting..." up to 75
                                            // and "Preparing..." up to 90. Values of 0, 0.5 and 1,
                                            // exactly 25, 50 or 75, and anything from 90 up all
                                            // fall to "Sending...".
                                            if (p > 1.0 && p < 25.0 ) PF1.ShowProgress((p/100.0), "Initializing system parameters...",  ((int)(p)) + "% completed");
                                            else if (p > 25.0 && p<50.0) PF1.ShowProgress((p /100.0), "Verifying Encryption parameters...",  ((int)(p)) + "% completed");
                                            else if (p > 50.0 && p<75.0) PF1.ShowProgress((p/100.0), "Contacting remote server...",  ((int)(p)) + "% completed");
						                    else if (p > 75.0 && p<90.0) PF1.ShowProgress((p /100.0), "Preparing send...",  ((int)(p)) + "% completed");
						                    else PF1.ShowProgress((p /100.0), "Sending...",  ((int)(p)) + "% completed");
						                    
                                                p += increment;
                                                // On timeout the progress form is closed and
                                                // SendAsyncCancel stops the pending send. mailSent
                                                // then normally stays false, so no success message
                                                // appears.
                                                if (p > 99.0 )
						                    {
                                                    PF1.Finish();
                                                    owncancel = true;
                                                    smtp.SendAsyncCancel();
							                    break;
						                    }

                                            System.Threading.Thread.Sleep(25);
                                            if (owncancel)
                                            {
                                                break;
                                            }
                                        }
                                        // Finish is called here only when the loop ended through
                                        // mailSent, because the timeout path has already called
                                        // it.
                                        if (!owncancel)PF1.Finish();
                                            if (traces) et.Trace(indent, "Process File, after smtp.Send call with attached .cry2 file", mailSent ? "successfully sent secure file" : "secure file was not sent");
                                            // mailSent alone decides whether the success message
                                            // appears. A cancelled or unfinished send shows the
                                            // user nothing, and only the trace records it.
                                            if (mailSent) MessageBox.Show("The secured file has been sent.", "Successful transmission", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                   

							    }
							    catch (SmtpFailedRecipientException recip)
							    {
								    // SmtpFailedRecipientException has to be caught before
								    // SmtpException because it derives from it. These handlers
								    // show details only when debugflag is set, so otherwise a
								    // failure leaves no visible message.
								    string serr4 = "ProcessFile: SmtpFailedRecipientException @" + DateTime.Now + Environment.NewLine;
								    if (debugflag) MessageBox.Show(recip.Message, serr4, MessageBoxButtons.OK, MessageBoxIcon.Error);
							    }

							    catch (SmtpException smtpe)
							    {
								    string serr3 = "ProcessFile: SmtpException @" + DateTime.Now + Environment.NewLine;
								    if (debugflag) MessageBox.Show(smtpe.Message, serr3, MessageBoxButtons.OK, MessageBoxIcon.Error);
							    }
							    catch (ArgumentNullException argex)
							    {
								    string serr1 = "ProcessFile: ArgumentNullException @" + DateTime.Now + Environment.NewLine;
								    if (debugflag) MessageBox.Show(argex.Message, serr1, MessageBoxButtons.OK, MessageBoxIcon.Error);
							    }
							    catch (InvalidOperationException invop)
							    {
								    string serr2 = "ProcessFile: InvalidOperationException @" + DateTime.Now + Environment.NewLine;
								    if (debugflag) MessageBox.Show(invop.Message, serr2, MessageBoxButtons.OK, MessageBoxIcon.Error);
							    }
							    catch (ArgumentOutOfRangeException argoorex)
							    {
								    string serr3 = "ProcessFile: ArgumentOutOfRangeException @" + DateTime.Now + Environment.NewLine;
								    if (debugflag) MessageBox.Show(argoorex.Message, serr3, MessageBoxButtons.OK, MessageBoxIcon.Error);
							    }
							    catch (Exception e)
							    {
								    string serr0 = "ProcessFile: General Exception encountered, process failed @" + DateTime.Now + Environment.NewLine;
								    if (debugflag) MessageBox.Show(e.Message, serr0, MessageBoxButtons.OK, MessageBoxIcon.Error);

							    }
                                // Disposing the MailMessage also disposes its attachments, which
                                // releases the handle on the locked file. After that, the
                                // decrypted reply in the work directory, named by timestamp, is
                                // shredded whether the send succeeded or not.
                                mymail.Dispose();
                                System.IO.Directory.SetCurrentDirectory(defaultTripleDESworkdir);
                                string cpath = Path.Combine(defaultTripleDESworkdir, timestamp.ToString());
                                Shredder s = new Shredder();
                                bool sr1;
                                sr1 = s.ShredFile(cpath,traces);
                                if (sr1)
                                {
                                    if (traces) et.Trace(indent, "ProcessFile:", "Back from shredder OK while clearing recipient credentials after sending secured file");
                                }
                                else
                                        if (traces) et.Trace(indent, "ProcessFile:", "Back from shredder NOT OK while clearing recipient credentials after sending secured file");
                        }
                        else {
                            // A cancelled file choice is written to the audit file before the
                            // early return.
                            if (traces) et.Trace("Secure File Transmit", "User cancelled operation.");
                            AuditFile.MakeAuditEntry("USER CANCELLED SFT", "No file was selected to send" , "Dialog operation cancelled", traces);
                            return;
                        }
                        if (traces) et.Trace(mailSent ? "Secure File Transmit SUCCEEDED" : "Secure File Transmit FAILED", "Starting cleanup next");

                    }
                    else MessageBox.Show("The system will respond to this challenge at a later time.", "Challenge not processed", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // This reload and the rebuild of the vault directories run whether or not the
                    // decrypted reply existed. They are skipped only by the file-dialog cancel
                    // that returned above.
                    if (traces) et.Trace("Secure File Transmit SUCCEEDED", "Reloading registry values");
                    // reset incase any of this changed  --validation is upon loading

                    LoadRegSettings();  //reset controls
                    
					defaultvaultdir.Remove (0,defaultvaultdir.Length);
					defaultworkdir.Remove(0,defaultworkdir.Length);
					defaultfavdir.Remove(0,defaultfavdir.Length);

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
					if (traces) et.Trace (".cry2 processing completed","continuing ...");


                }

            }
            // A ".cry3" file carries a transferred file. Its key comes from this device's DeviceID
            // rather than from the file name, and it is unlocked only after the user re-enters the
            // password.
            if (path.Contains(".cry3"))
            {

                if (traces) et.Trace(".CRY3 File detected", path.ToString());
                // The settings are reloaded and the watch folder is made current before the
                // password check, so a failed check shreds the file from there.
                LoadRegSettings();  //reset controls
                System.IO.Directory.SetCurrentDirectory(defaultfolder.ToString());
                if (traces) et.Trace(indent, "SetCurrentDir to ", defaultfolder.ToString());

                string atargetdest;
                // atargetdest is the received path without its last five characters, ".cry3". For
                // example, "D:\Watch\doc.cry3" gives "D:\Watch\doc". When path is absolute, the
                // plain text is written beside the received file whatever the current directory
                // is.
                atargetdest = path.Substring(0, path.Length - 5);
                if (traces) et.Trace(indent, "atargetdest set to ", atargetdest.ToString());
                encryptedfilename = path;
                if (traces) et.Trace(indent, "encryptedfilename is", encryptedfilename);
                unencryptedfilename = atargetdest;
                if (traces) et.Trace(indent, "unencryptedfilename is", unencryptedfilename);
                // PasswordExpired is forced true, so the re-authentication prompt always appears
                // for a ".cry3" file. AtRiskTimer is disabled while the prompt and the unlock run,
                // and it is re-enabled on the failed-password, failed-read, caught-exception and
                // normal exits.
                PasswordExpired = true;
                AtRiskTimer.Enabled = false;
                if (PasswordExpired)
                {
                    bool good = ValidatePassword("Your device has been validated.  You must re-authenticate to unlock this file. ");
                    if (good)
                    {
                        MessageBox.Show("Your password has been verified.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {

                        // On a wrong password, the received file is shredded, so that transfer
                        // cannot be unlocked again from this copy.
                        MessageBox.Show("Invalid authentication...\n\nThe secured file has been shredded.", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        System.IO.Directory.SetCurrentDirectory(defaultfolder.ToString());				//shred the .cry3 file
                        string cpath2 = encryptedfilename;
                        if (traces) et.Trace(indent, "password entry failed encryptedfilename to shred is", encryptedfilename);
                        Shredder s = new Shredder();
                        bool sr3;
                        sr3 = s.ShredFile(cpath2,traces);
                        if (sr3)
                        {
                            if (traces) et.Trace(indent, "Processing secured file .cry3", "Back from shredder OK after deleting secured file because of invalid authentication.");
                        }
                        else
                                if (traces) et.Trace(indent, "Processing secured file .cry3", "Back from shredder NOT OK after deleting secured file because of invalid authentication.");

                        AtRiskTimer.Enabled = true;
                        return;
                    }
                }

                if (traces) et.Trace(indent, "PASSWORD RE-VERIFIED", "proceeding to set work dir to one we can control");
                // With the password verified, the work directory becomes current. The copy under
                // the restored name is made there before it is moved into the watch folder.
                System.IO.Directory.SetCurrentDirectory(defaultTripleDESworkdir);
                if (traces) et.Trace(indent, "SetCurrentDir to ", defaultTripleDESworkdir.ToString());
                atargetdest = path.Substring(0, path.Length - 5);
                if (traces) et.Trace(indent, "atargetdest set to ", atargetdest.ToString());
                encryptedfilename = path;
                if (traces) et.Trace(indent, "encryptedfilename is", encryptedfilename);
                unencryptedfilename = atargetdest;
                if (traces) et.Trace(indent, "unencryptedfilename is", unencryptedfilename);

                // TripleDES is saved and forced true for the unlock. It is put back on the normal
                // path and after a failed read.
                bool previousTripleDES = TripleDES;  //save setting to restore it on completion
                TripleDES = true;			//always set to true when in the AES to 3des mode
                
                
                 if (traces) et.Trace(indent, "TripleDES activated for sending encrypted file:", unencryptedfilename);
                
                    if (traces) et.Trace(indent, "Invoking messagebox to notify user of auto-processing, TripleDES set to", TripleDES.ToString()); // instrumentation
                    DialogResult dr2;

                    dr2 = MessageBox.Show("A secured file has been detected in your Watch Folder.\n\nProcessing will continue automatically.",
                       "A secured file has been received", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (traces) et.Trace(indent, "after messagebox to notify user of auto-processing, Dialog result is", dr2.ToString()); // instrumentation
                    // The unlock, rename, shred and acknowledgement run only on an OK result. The
                    // timer and settings lines after this block run in either case.
                    if (dr2 == DialogResult.OK)
                    {	//Begin gui

                        if (traces) et.Trace(indent, "DeviceID string is", DeviceID.Substring(0, 8));
                        if (traces) et.Trace(indent, "Declared variable", "UnicodeEncoding UE;");
                        System.Text.UnicodeEncoding UE = new System.Text.UnicodeEncoding();
                        if (traces) et.Trace(indent, "Instantiated ", "UE;");
                        // Eight characters of DeviceID become a 16-byte key under UTF-16, and that
                        // array is used as both the key and the IV. DeviceID needs at least eight
                        // characters, which the trace just above also requires when tracing is on.
                        byte[] key = UE.GetBytes(DeviceID.Substring(0, 8));

                        if (traces) et.Trace("UNLOCKING SECURED FILE - Got the decrypt key for ", encryptedfilename);




                        try
                        {
                            if (traces) et.Trace(indent, "Creating filestream for", encryptedfilename);
                            FileStream fsu = new FileStream(encryptedfilename, FileMode.Open);
                            if (traces) et.Trace(indent, "Filestream created is", fsu.Name.ToString());

                            TripleDESCryptoServiceProvider Desu = new TripleDESCryptoServiceProvider();
                            if (traces) et.Trace(indent, "TripleDESCryptoServiceProvider is", Desu.ToString());
                            CryptoStream Cfsu = new CryptoStream(fsu, Desu.CreateDecryptor(key, key), CryptoStreamMode.Read);
                            if (traces) et.Trace(indent, "cryptostream created is", Cfsu.ToString());

                            if (traces) et.Trace(indent, "Unlocking secured file using TripleDES algorithm, keysize of ", Desu.KeySize.ToString());

                            // The plain text goes to atargetdest, the received path without
                            // ".cry3". FileMode.Create replaces any file already there.
                            FileStream fwu = new FileStream(unencryptedfilename, FileMode.Create);
                            if (traces) et.Trace(indent, "Unlocking secured file and writing cleartext data to", unencryptedfilename);
                            int datau;
                            // A read error, for example a CryptographicException from a key that
                            // does not match, is handled here. Both file streams are closed, the
                            // partial plain text is shredded, TripleDES and AtRiskTimer are
                            // restored, and the method returns with the received ".cry3" file left
                            // in place.
                            try
                            {
                                while ((datau = Cfsu.ReadByte()) != -1)
                                    fwu.WriteByte((byte)datau);
                            }
                            catch (Exception e)
                            {
                                if (traces) et.Trace(e.Message.ToString(), "\n\n\n");
                                MessageBox.Show(e.Message.ToString(), "Could not process the file...", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                fwu.Close();
                                fsu.Close();
                                new Shredder().ShredFile(unencryptedfilename, traces);
                                TripleDES = previousTripleDES;

                                AtRiskTimer.Enabled = true;

                                return;
                            }

                            if (traces) et.Trace(indent, "Unlocking secured file", "closing filestreams");

                            fwu.Close();
                            Cfsu.Close();
                            fsu.Close();
                            if (traces) et.Trace(indent, "Unlocking secured file", "all filestreams closed");
                            if (traces) et.Trace(indent, "Renaming newly unsecured file", unencryptedfilename);
                            // Finds the index just past the last directory separator in
                            // unencryptedfilename. With no separator, startpos stays 0. For
                            // "D:\Watch\doc", the last separator is at index 8, so startpos ends
                            // at 9.
                            int lastslash=0;
                            int startpos=0 ;
                            while (unencryptedfilename.IndexOf(Path.DirectorySeparatorChar, startpos) != -1)
                            {
                                lastslash = unencryptedfilename.IndexOf(Path.DirectorySeparatorChar, startpos);
                                startpos = lastslash + 1;
                            }
                            // unencryptedfilename still holds atargetdest here, so this test
                            // passes for any non-empty path.
                            if (unencryptedfilename.Length > 0)
                            {
                                try
                                {
                                    // Drops the last nine characters of the received path and then
                                    // cuts at startpos. This works because both names share the
                                    // same directory prefix. Example: "D:\Watch\report_pdf"
                                    // followed by nine more characters gives newname "report_pdf",
                                    // and replacing its last '_' gives "report.pdf". A name with
                                    // no '_' is kept as it is. A path too short for these cuts
                                    // throws ArgumentOutOfRangeException, which is caught below.
                                    string newname = encryptedfilename.Substring(0, encryptedfilename.Length - 9);
		
                                    newname = newname.Substring(startpos);
                                    int extmark = newname.LastIndexOf('_');    // the extension's dot, as OutputFileNameEn marked it
                                    unencryptedfilename = extmark < 0 ? newname : newname.Remove(extmark, 1).Insert(extmark, ".");
                                    if (traces) et.Trace(indent, "Newly named file is", unencryptedfilename);
                                    // The decrypted file is copied under its restored name into
                                    // the work directory, moved from there into defaultfolder, and
                                    // then deleted under its stripped name. File.Move throws an
                                    // IOException if the destination already exists, and the outer
                                    // IOException handler catches it after the copy has been made.
                                    System.IO.File.Copy(atargetdest, unencryptedfilename,true);
                                    string destinationtomove;
                                    destinationtomove = Path.Combine(defaultfolder.ToString(), unencryptedfilename);
                                    System.IO.File.Move(unencryptedfilename, destinationtomove);
                                    System.IO.File.Delete(atargetdest);
                                    MessageBox.Show(destinationtomove + "has been unencrypted and placed in your Watch Folder.\n\nClicking OK implicitly acknowledges receipt of the file and transfer of custody to you.\n\nAudit logs will reflect your receipt of this document.",
                                    "Custody of Secured Document Accepted", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                }
                                catch (ArgumentOutOfRangeException eargoor)
                                {
                                    // After a naming error, only the timer is re-enabled here.
                                    // Execution then continues to restore TripleDES and shred the
                                    // received file.
                                    if (traces) et.Trace("ArgumentOutOfRangeException for encryptedfilename",eargoor.Message.ToString());
                                    AtRiskTimer.Enabled = true;
                                }
                            }
                            if (traces) et.Trace(indent, "Newly named file is", unencryptedfilename);

                            TripleDES = previousTripleDES;

                            // The received ".cry3" file is shredded whether or not the rename
                            // succeeded. The watch folder is made current first.
                            System.IO.Directory.SetCurrentDirectory(defaultfolder.ToString());				//shred the .cry3 file
                            string cpath = encryptedfilename;
                            Shredder s = new Shredder();
                            bool sr2;
                            sr2 = s.ShredFile(cpath,traces);
                            if (sr2)
                            {
                                if (traces) et.Trace(indent, "processing .cry3 file", "Back from shredder OK");
                            }

                            else
                            {
                                if (traces) et.Trace(indent, "processing .cry3 file", "Back from shredder NOT OK");
                            }

                            DialogResult dr3;

                            // Answering Yes opens SendMsg to send an acknowledgement. Answering No
                            // writes an audit entry with an unverified recipient.
                            dr3 = MessageBox.Show("Acknowledge receipt?",
                               "Acknowledgement", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (dr3 == DialogResult.Yes)
                            {

                                bool retryack;
                                do
                                {
                                retryack = false;
                                // A Retry result opens a fresh SendMsg, and any other result ends
                                // the loop. The audit file records an OK result and any unlisted
                                // result, records a Cancel only when traces is on, and records
                                // nothing for None or Retry.
                                SendMsg SM = new SendMsg(emailAddress, emailPwd, DeviceID, smtpbox, smtpport, SSLValue, traces, debugflag);
                                DialogResult dresult = SM.ShowDialog();
                                if (dresult == DialogResult.OK)
                                {
                                    if (traces) et.Trace("Secure Acknowledgement return", "Result OK");
                                    if (traces) MessageBox.Show("Send Secure Message return was ok", "Result OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    AuditFile.MakeAuditEntry("Secure Acknowledgement", "SUCCESSFUL", "Recipient: " + SM.UserInput.ToString(),traces);
                                
                                }
                                else
                                    if (dresult == DialogResult.Cancel)
                                    {
                                        if (traces)
                                        {
                                            et.Trace("Secure Acknowledgement return", "Result Cancel");
                                            MessageBox.Show("Send Secure Acknowledgement Cancelled", "Result Cancel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            AuditFile.MakeAuditEntry("Secure Acknowledgement", "CANCELLED", "Recipient: " + SM.UserInput.ToString(),traces);
                                        }
                                
                                    }
                                    else
                                        if (dresult == DialogResult.None)
                                        {
                                            if (traces) et.Trace("Secure Acknowledgement return", "Result None");
                                            if (traces) MessageBox.Show("Send Secure Acknowledgement Bad Parameter", "Result None", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                        else
                                            if (dresult == DialogResult.Retry)
                                            {
                                                if (traces) et.Trace("Secure Acknowledgement return", "Result Retry");
                                                if (traces) MessageBox.Show("Send Secure Acknowledgement Bad Parameter", "Result Retry", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                retryack = true;
                                            }
                                            else
                                            {
                                                if (traces) et.Trace("Secure Acknowledgement return", "Result NOT OK, Cancel, or None");
                                                if (traces) MessageBox.Show("Send Secure Acknowledgement return was not ok.", "Result NOT OK, Cancel or None", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                AuditFile.MakeAuditEntry("Secure Acknowledgement", "UNSUCCESSFUL", "Recipient: " + SM.UserInput.ToString(),traces);
                                             }
                                } while (retryack);
                            }
                            else
                            {
                                AuditFile.MakeAuditEntry("Secure Acknowledgement", "UNSUCCESSFUL", "Recipient: NOT VERIFIED",traces);
                            }
                        } /*end GUI */
                        
                        catch (UnauthorizedAccessException UAEu)
                        {
                            // ArgumentException also covers ArgumentNullException and
                            // ArgumentOutOfRangeException raised outside the inner handlers. Like
                            // the other two handlers, it only re-enables the timer and traces.
                            AtRiskTimer.Enabled = true;
                            if (traces) et.Trace(indent, "Unlocking secured file caught an UnauthorizedAccessException ", UAEu.Message.ToString());

                        }
                        catch (ArgumentException AREu)
                        {
                            AtRiskTimer.Enabled = true;
                            if (traces) et.Trace(indent, "Unlocking secured file caught an ArgumentException ", AREu.Message.ToString());
                        }
                        catch (IOException eu)
                        {
                            // IOException also covers a missing file and a move onto an existing
                            // name. The warning box appears only when traces is set.
                            AtRiskTimer.Enabled = true;
                            if (traces)
                            {
                                et.Trace(indent, "Unlocking secured file caught an IOException ", eu.Message.ToString());
                                MessageBox.Show(eu.Message.ToString(), "File could not be deleted.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }

                    }
           
                    // Reached after the prompt whichever button was used, and after any caught
                    // exception. It re-enables the timer and calls LoadRegSettings once more
                    // before the branch ends.
                    AtRiskTimer.Enabled = true;

                    LoadRegSettings();

            }
           


            }
                else
                {
                    // A path that no longer exists is removed from FavoritesList and, if present,
                    // from MainWatchList. Removing an item that a list does not hold leaves that
                    // list unchanged.
                    if (traces) et.Trace(indent, "ProcessFile", "File does not exist at path specified, removing from FavoritesList");
                    (FavoritesList).Items.Remove(path);
                    if (traces) et.Trace(indent, "File removed from Favorites List because it no longer exists at path", path);

                    if ((MainWatchList.Items).Contains(path))
                    {
                        (MainWatchList).Items.Remove(path);
                        if (traces) et.Trace(indent, "File also removed from Watch List because it no longer exists at path", path);

                    }
                }

        }
    }
}
