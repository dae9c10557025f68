/*
 * Runs an aiosmtpd server as a separate python3 process on a loopback port, then reads back the
 * messages it stores. The constructor blocks until the server accepts connections. Env hands the
 * port and folder to a child process, whose static readers find the folder again through
 * IXV_MAILDIR. Parts splits raw messages for Body and SaveAttachment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>
    /// The SMTP server the e-mail settings point at: Debian's aiosmtpd on 127.0.0.1 and a port of its own,
    /// keeping each message it receives as a file in a folder of its own.
    /// </summary>
    public sealed class Mailbox : IDisposable
    {
        /// <summary>
        /// aiosmtpd's Mailbox handler keeps this folder as a Maildir, so delivered messages land in
        /// its new subfolder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ixvetra-mail-" + Guid.NewGuid().ToString("N"));
        readonly Process server;
        public readonly int Port;

        public Mailbox()
        {
            // Port 0 makes the system pick a free port, and the listener stops at once so the
            // server can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // -n keeps aiosmtpd from switching user, -l sets the address it listens on and -c
            // names the handler class, which takes the folder as its argument.
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Mailbox " + folder) { UseShellExecute = false });
            DateTime end = DateTime.Now.AddSeconds(20);
            // Polls every 100 ms until a connection succeeds; after 20 seconds without one, the
            // assertion fails the test.
            while (true)
            {
                try
                {
                    using (TcpClient probe = new TcpClient("127.0.0.1", Port))
                        break;
                }
                catch (SocketException)
                {
                    Assert.True(DateTime.Now < end, "the SMTP server did not start");
                    Thread.Sleep(100);
                }
            }
        }

        public Dictionary<string, string> Env
        {
            get { return new Dictionary<string, string> { { "IXV_SMTP_PORT", Port.ToString() }, { "IXV_MAILDIR", folder } }; }
        }

        /// <summary>The messages received so far by the test's server (IXV_MAILDIR), oldest first, as raw text.</summary>
        public static List<string> Messages()
        {
            List<string> found = new List<string>();
            // Works only in a process started with Env. Before the first delivery the new folder
            // may be missing, and then the list is empty.
            string received = Path.Combine(Environment.GetEnvironmentVariable("IXV_MAILDIR"), "new");
            if (Directory.Exists(received))
            {
                List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(received).GetFiles());
                // Orders by last write time, oldest first; List.Sort is not stable, so files with
                // equal times may come in either order.
                files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (FileInfo file in files)
                    found.Add(File.ReadAllText(file.FullName));
            }
            return found;
        }

        /// <summary>The one message whose headers hold the text.</summary>
        public static string MessageTo(string address)
        {
            // Matches anywhere in the headers, so a From line counts as well as To; zero or
            // several matches both fail the test.
            List<string> found = Messages().FindAll(m => Headers(m).Contains(address));
            Assert.True(found.Count == 1, found.Count + " messages for " + address);
            return found[0];
        }

        static string Headers(string message)
        {
            // Only a bare "\n\n" ends the headers, which is why Parts turns CRLF into LF first:
            // "\r\n\r\n" holds no "\n\n".
            int end = message.IndexOf("\n\n", StringComparison.Ordinal);
            return end < 0 ? message : message.Substring(0, end);
        }

        /// <summary>The decoded parts of a MIME message: (headers, content) for each leaf part.</summary>
        public static List<KeyValuePair<string, byte[]>> Parts(string message)
        {
            List<KeyValuePair<string, byte[]>> parts = new List<KeyValuePair<string, byte[]>>();
            message = message.Replace("\r\n", "\n");
            string headers = Headers(message);
            string body = message.Length > headers.Length ? message.Substring(headers.Length + 2) : "";
            string unfolded = Regex.Replace(headers, "\n[ \t]+", " ");
            Match boundary = Regex.Match(unfolded, "boundary=\"?([^\";\n]+)\"?", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(unfolded, "^Content-Type: *multipart/", RegexOptions.IgnoreCase | RegexOptions.Multiline) && boundary.Success)
            {
                // With boundary B, a body "pre\n--B\nH\n\nX\n--B--\n" splits into "pre\n",
                // "\nH\n\nX\n" and "--\n". The preamble and the closing piece are dropped and
                // "H\n\nX\n" is parsed again, so nested multiparts flatten into one list of
                // leaves.
                string[] pieces = body.Split(new string[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None);
                for (int i = 1; i < pieces.Length; i++)
                    if (!pieces[i].StartsWith("--"))
                        parts.AddRange(Parts(pieces[i].TrimStart('\n')));
                return parts;
            }
            byte[] content;
            // For quoted-printable, soft breaks "=\n" are removed and each uppercase =XX becomes
            // the char of that code, so "=3D" gives "="; the text is then encoded as UTF-8.
            if (Regex.IsMatch(unfolded, "Content-Transfer-Encoding: *base64", RegexOptions.IgnoreCase))
                content = Convert.FromBase64String(Regex.Replace(body, "\\s", ""));
            else if (Regex.IsMatch(unfolded, "Content-Transfer-Encoding: *quoted-printable", RegexOptions.IgnoreCase))
                content = Encoding.UTF8.GetBytes(Regex.Replace(body.Replace("=\n", ""), "=([0-9A-F]{2})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()));
            else
                content = Encoding.UTF8.GetBytes(body);
            parts.Add(new KeyValuePair<string, byte[]>(unfolded, content));
            return parts;
        }

        /// <summary>The text of the message (its first part that is not an attachment).</summary>
        public static string Body(string message)
        {
            // A part counts as text when its headers, in any case, mention neither attachment nor
            // name=.
            foreach (KeyValuePair<string, byte[]> part in Parts(message))
                if (!part.Key.ToLowerInvariant().Contains("attachment") && !part.Key.ToLowerInvariant().Contains("name="))
                    return Encoding.UTF8.GetString(part.Value);
            return "";
        }

        /// <summary>Saves the attachment whose name ends so into the folder under its own name; returns its path.</summary>
        public static string SaveAttachment(string ending, string folder)
        {
            foreach (string message in Messages())
            foreach (KeyValuePair<string, byte[]> part in Parts(message))
            {
                // Also matches filename=. The first matching part of the oldest message wins and
                // overwrites any file of that name.
                Match name = Regex.Match(part.Key, "name=\"?([^\";\n]+)\"?", RegexOptions.IgnoreCase);
                if (name.Success && name.Groups[1].Value.Trim().EndsWith(ending))
                {
                    string path = Path.Combine(folder, name.Groups[1].Value.Trim());
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(path, part.Value);
                    return path;
                }
            }
            Assert.Fail("no attachment " + ending + " was mailed");
            return null;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has ended; ignoring it lets
            // the handle still be released.
            try { server.Kill(); } catch (InvalidOperationException) { }
            server.Dispose();
        }
    }
}
