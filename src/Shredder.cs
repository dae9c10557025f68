/*
 * Destroys a file's contents before removing it. ShredFile checks that the path exists, clears its
 * attributes, opens it for exclusive write-through access and calls OverwritePass twice over the
 * original length, first with random bytes and then with zeros. It then closes the stream, deletes
 * the file and reports whether the path is gone. Any exception along the way yields false, and a
 * failure partway through can leave the file partly overwritten but still on disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace IXVETRA
{
    /// <summary>
    /// Overwrites a file's bytes (random bytes, then zeros, each pass flushed to disk) and deletes it.
    /// </summary>
    public class Shredder
    {
        /// <summary>
        /// Serves both as the FileStream buffer size and as the chunk size of each write.
        /// </summary>
        private const int BufferSize = 64 * 1024;
        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;

        public Shredder()
        {
        }

        /// <summary>
        /// Shreds the file at path. True when it is gone afterwards; false when it did not exist
        /// or could not be overwritten and removed.
        /// </summary>
        public bool ShredFile(string path, bool traces)
        {
            if (traces)
                et.Trace("Shredder.ShredFile entry with:", path);

            // A null, empty or missing path returns false without throwing.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                if (traces)
                    et.Trace(indent, "Shredder.ShredFile, file does not exist:", path, ExternalTrace.WARNING);
                return false;
            }

            try
            {
                // A read-only attribute would make opening the file for writing fail.
                File.SetAttributes(path, FileAttributes.Normal);

                // FileShare.None makes the open throw when another handle holds the file, and that
                // exception ends in false.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None,
                                                      BufferSize, FileOptions.WriteThrough))
                {
                    // Taken once so that both passes cover the same byte count; FileMode.Open does
                    // not truncate, and the writes stay within this length.
                    long length = fs.Length;
                    byte[] buffer = new byte[BufferSize];

                    // pass 1: random bytes
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        OverwritePass(fs, length, buffer, rng);
                    }
                    if (traces)
                        et.Trace(indent, "Shredder.ShredFile, random pass written over bytes:", length.ToString());

                    // pass 2: zeros
                    Array.Clear(buffer, 0, buffer.Length);
                    // A null generator makes OverwritePass write the cleared buffer unchanged,
                    // which gives the zero pass.
                    OverwritePass(fs, length, buffer, null);
                    if (traces)
                        et.Trace(indent, "Shredder.ShredFile, zero pass written over bytes:", length.ToString());
                }

                // This runs after the using block has closed the stream, since deleting through an
                // open exclusive handle would fail.
                File.Delete(path);
            }
            catch (Exception x)
            {
                if (traces)
                    et.Trace(indent, "Shredder.ShredFile, " + x.GetType().Name + " shredding " + path, x.Message, ExternalTrace.ERROR);
                return false;
            }

            // Checked again rather than assumed, so the result reflects whether the path really no
            // longer exists.
            bool gone = !File.Exists(path);
            if (traces)
                et.Trace(indent, "Shredder.ShredFile, file removed:", gone.ToString());
            return gone;
        }

        private static void OverwritePass(FileStream fs, long length, byte[] buffer, RandomNumberGenerator rng)
        {
            fs.Seek(0, SeekOrigin.Begin);
            long remaining = length;
            while (remaining > 0)
            {
                // For a 150000-byte file the chunks are 65536, 65536 and 18928; the cast is safe
                // because the value never exceeds the buffer length.
                int count = (int)Math.Min(buffer.Length, remaining);
                // The buffer is refilled for every chunk, so no block of random data is repeated.
                if (rng != null)
                    rng.GetBytes(buffer);
                fs.Write(buffer, 0, count);
                remaining -= count;
            }
            // Flush(true) also asks the operating system to write its cached data to the disk
            // before the next pass starts.
            fs.Flush(true);
        }
    }
}
