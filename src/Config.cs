using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace PririRex
{
    // The patcher's fixed settings: its palette, its own version, the release server and the
    // folder it offers first.
    static class Config
    {
        // Gold is for titles and the plain status, Red for errors, Green for done, Beige for text
        // and Dim for what is secondary.
        public static readonly Color Beige = Color.FromArgb(236, 222, 196);
        public static readonly Color Gold = Color.FromArgb(230, 184, 96);
        public static readonly Color Dim = Color.FromArgb(150, 132, 108);
        public static readonly Color Red = Color.FromArgb(226, 84, 64);
        public static readonly Color Green = Color.FromArgb(126, 206, 98);

        // The same number as the exe's file version, so other copies compare through
        // FileVersionInfo.
        public static readonly Version Mine = new Version(typeof(Config).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);

        // The release server, without a trailing slash.
        public const string Base = "https://release.example";

        // RALTEFEN2 at the root of the system drive, worked out when asked for.
        public static string DefaultDir { get { return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "RALTEFEN2"); } }
    }
}
