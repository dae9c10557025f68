using System;
using System.IO;

namespace IXVETRA
{
    /// <summary>
    /// Get Short Name And Path: splits a path at its last directory separator into "folder|name",
    /// so that replacing the '|' by the directory separator gives the path back.
    /// </summary>
    public class GSNAP
    {
        private ExternalTrace et = new ExternalTrace();
        private bool indent = true;

        public GSNAP()
        {
        }

        /// <summary>
        /// Returns "folder|name" for path. A path without a separator gives "|path" (empty folder).
        /// </summary>
        public string GetShortNameAndPath(string path, bool traces)
        {
            if (traces)
                et.Trace("GSNAP.GetShortNameAndPath entry with:", path);

            // A null path gives "|", the same result as an empty path, and the caller cannot tell
            // the two apart.
            if (path == null)
            {
                if (traces)
                    et.Trace(indent, "GSNAP.GetShortNameAndPath", "null path given, returning empty folder and name", ExternalTrace.WARNING);
                return "|";
            }

            string folder;
            string name;
            // Only the last separator splits, so "a\b\c.txt" gives "a\b|c.txt". A path ending in a
            // separator gives an empty name, so "a\b\" gives "a\b|".
            int split = path.LastIndexOf(Path.DirectorySeparatorChar);
            if (split >= 0)
            {
                folder = path.Substring(0, split);
                name = path.Substring(split + 1);
            }
            else
            {
                folder = "";
                name = path;
            }

            string result = folder + "|" + name;
            if (traces)
                et.Trace(indent, "GSNAP.GetShortNameAndPath returns", result);
            return result;
        }
    }
}
