using System;
using System.IO;
using System.Text;

namespace IXVETRA
{
    /// <summary>
    /// Appends time-stamped trace lines to My Vault/Data/trace.log (the file Form1.tracelogpath names).
    /// Each line is: timestamp, TAB, an extra TAB when indented, the level name (NORMAL, INFO, WARNING
    /// or ERROR), TAB, the first string, TAB, the second string. Tracing never throws: a trace that
    /// cannot be written is dropped so that it cannot break the program.
    /// </summary>
    public class ExternalTrace
    {
        /// <summary>
        /// These values index levelNames, so the two must keep the same order.
        /// </summary>
        public const int NORMAL = 0;
        public const int INFO = 1;
        public const int WARNING = 2;
        public const int ERROR = 3;

        private static readonly string[] levelNames = { "NORMAL", "INFO", "WARNING", "ERROR" };
        private static readonly object traceLock = new object();

        private readonly string datadir;
        private readonly string tracelogpath;

        public ExternalTrace()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            datadir = Path.Combine(root, "My Vault", "Data");
            tracelogpath = Path.Combine(datadir, "trace.log");
        }

        /// <summary>
        /// Writes a NORMAL trace line without indent.
        /// </summary>
        public void Trace(string where, string what)
        {
            WriteLine(false, where, what, NORMAL);
        }

        /// <summary>
        /// Writes a NORMAL trace line, indented when indent is true.
        /// </summary>
        public void Trace(bool indent, string where, string what)
        {
            WriteLine(indent, where, what, NORMAL);
        }

        /// <summary>
        /// Writes a trace line of the given level (0 NORMAL, 1 INFO, 2 WARNING, 3 ERROR), indented when indent is true.
        /// </summary>
        public void Trace(bool indent, string where, string what, int level)
        {
            WriteLine(indent, where, what, level);
        }

        /// <summary>
        /// Writes a trace line of the given level (0 NORMAL, 1 INFO, 2 WARNING, 3 ERROR) without indent.
        /// </summary>
        public void Trace(string where, string what, int level)
        {
            WriteLine(false, where, what, level);
        }

        private void WriteLine(bool indent, string where, string what, int level)
        {
            // A level outside 0..3 is logged as NORMAL rather than throwing, so level 7 or -1 both
            // print NORMAL.
            string levelName = (level >= NORMAL && level <= ERROR) ? levelNames[level] : levelNames[NORMAL];
            StringBuilder line = new StringBuilder();
            // The timestamp is taken before the lock is acquired, so under contention lines can
            // land slightly out of time order.
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            line.Append('\t');
            if (indent)
                line.Append('\t');
            line.Append(levelName);
            line.Append('\t');
            // A null string becomes an empty field, so every line keeps the same number of tabs.
            line.Append(where ?? "");
            line.Append('\t');
            line.Append(what ?? "");
            line.Append(Environment.NewLine);

            // The lock is static, so appends from every instance and thread are serialized and
            // lines never interleave within this process.
            lock (traceLock)
            {
                try
                {
                    // The directory is checked on every write, so deleting the Data folder while
                    // running does not stop later traces.
                    if (!Directory.Exists(datadir))
                        Directory.CreateDirectory(datadir);
                    File.AppendAllText(tracelogpath, line.ToString(), Encoding.UTF8);
                }
                catch (IOException)
                {
                    // tracing must never break the program
                }
                catch (UnauthorizedAccessException)
                {
                    // tracing must never break the program
                }
                catch (NotSupportedException)
                {
                    // tracing must never break the program
                }
                catch (System.Security.SecurityException)
                {
                    // tracing must never break the program
                }
                catch (ArgumentException)
                {
                    // tracing must never break the program
                }
            }
        }
    }
}
