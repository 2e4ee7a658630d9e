using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PririRex
{
    // The rules for the file names a release lists. Every name is joined to the install folder,
    // so only a plain relative path may pass.
    static class ReleaseNames
    {
        // The characters Windows forbids in a file name, besides the control characters.
        const string Forbidden = "<>:\"/\\|?*";

        // A '/'-separated path with no empty, "." or ".." part, no drive, root or '\', and no
        // character Windows refuses. Windows drops a trailing dot or space, which would turn
        // ".. " into "..", so a part may not end in one; that also refuses "." and "..".
        public static bool Safe(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return false;
            foreach (string part in rel.Split('/'))
                if (part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ")
                    || part.Any(c => c < 32 || Forbidden.IndexOf(c) >= 0)) return false;
            return true;
        }

        // The names on the previous list that the new release no longer has, compared as Windows
        // does, less the kept names and less any name that is not safe (the old list is only a
        // file on disk).
        public static IEnumerable<string> Gone(IEnumerable<string> old, ICollection<string> now, params string[] keep)
        {
            var stays = new HashSet<string>(now.Concat(keep), StringComparer.OrdinalIgnoreCase);
            return old.Where(rel => Safe(rel) && !stays.Contains(rel));
        }

        // True when the file is gone afterwards, whether deleted now or missing already.
        public static bool Delete(string root, string rel)
        {
            string path = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return !File.Exists(path);
        }
    }
}
