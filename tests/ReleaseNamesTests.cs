/*
 * Checks the ReleaseNames path rules. Safe accepts only relative forward-slash names that stay
 * inside the folder. Gone lists old names missing from the new release. Delete removes a file by
 * its relative name.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PririRex.Tests
{
    public class ReleaseNamesTests
    {
        [Fact]
        public void SafeTakesOnlyPlainPathsInsideTheFolder()
        {
            Assert.True(ReleaseNames.Safe("metin2client.exe"));
            Assert.True(ReleaseNames.Safe("pack/root.eix"));
            // Each rejected name tests a different rule: empty, rooted, parent steps, empty or dot
            // segments, trailing slash, drive letters, backslash traversal, wildcard or reserved
            // characters, NUL, and segments ending in a space or dot.
            foreach (string bad in new[] { "", "/etc/passwd", "../x", "a/../../x", "a//b", "./a", "a/", "C:/Windows/x",
                                           "C:x", "a\\..\\..\\x", "a/b?", "a/b*", "a|b", "a\"b", "a<b", "con\0", ".. /x", "a./b" })
                Assert.False(ReleaseNames.Safe(bad), bad);
        }

        [Fact]
        public void GoneIgnoresCaseAndSkipsKeptAndUnsafeNames()
        {
            var old = new[] { "Pack/Old.eix", "pack/same.epk", "AutoPatcher.exe", "../../outside.txt", "gone.dll" };
            var now = new[] { "PACK/SAME.EPK", "metin2client.exe" };
            // pack/same.epk matches its upper-case twin and is kept. AutoPatcher.exe is passed as
            // a kept name and is dropped. The unsafe path is dropped too. The rest keep their
            // order from old.
            Assert.Equal(new[] { "Pack/Old.eix", "gone.dll" }, ReleaseNames.Gone(old, now, "metin2client.exe", "AutoPatcher.exe").ToArray());
        }

        [Fact]
        public void DeleteSaysGoneForDeletedAndMissingFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "pack"));
            try
            {
                File.WriteAllText(Path.Combine(root, "pack", "old.eix"), "x");
                Assert.True(ReleaseNames.Delete(root, "pack/old.eix"));
                Assert.False(File.Exists(Path.Combine(root, "pack", "old.eix")));
                // A file that does not exist, even in a folder that does not exist, still reports
                // true as already gone.
                Assert.True(ReleaseNames.Delete(root, "nowhere/missing.eix"));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
