using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PririRex
{
    // Removes the game: the desktop link, the Start-menu folder, the Apps entry and the install
    // folder. Null means all of it went; any other text is a note in the player's words.
    static class Uninstaller
    {
        public static string Remove(string root)
        {
            // Only an install is deleted: a folder the install would take, holding its marker or
            // the client.
            if (!PatcherForm.SafeInstallDir(root) || !PatcherForm.Installed(root))
                return "Aici nu e o instalare RALTEFEN, așa că nu șterg nimic.";
            if (PatcherForm.GameRunning(root)) return "Jocul este deschis. Închide-l, apoi încearcă din nou.";
            root = Path.GetFullPath(root).TrimEnd('\\');

            bool clean = Try(delegate { File.Delete(PatcherForm.DesktopLink); });
            clean &= Try(delegate { if (Directory.Exists(PatcherForm.MenuDir)) Directory.Delete(PatcherForm.MenuDir, true); });
            clean &= Try(delegate { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RALTEFEN2", false); });

            // The running exe may stand in the folder and can't delete itself; it is left to the
            // helper below.
            string self = Path.GetFullPath(Application.ExecutablePath);
            clean &= Clear(root, self);
            Try(delegate { Directory.Delete(root); });
            if (Directory.Exists(root))
            {
                // A hidden cmd.exe tries once a second, for a minute, until this process has
                // exited and let go of its exe; then the exe and the folder go.
                string quoted = "\"" + root + "\"";
                clean &= Try(delegate
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c for /l %i in (1,1,60) do (rd /s /q " + quoted
                        + " 2>nul & if exist " + quoted + " (timeout /t 1 /nobreak >nul) else exit)")
                    {
                        UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath()
                    }).Dispose();
                });
            }
            return clean ? null : "Unele fișiere sunt folosite de alt program și n-au putut fi șterse. Șterge de mână folderul " + root + ".";
        }

        // Deletes everything under dir but keep, and says whether all of it went. A link to a
        // folder is removed as a link; what it points to is never entered.
        static bool Clear(string dir, string keep)
        {
            bool clean = true;
            string[] files = null, subs = null;
            if (!Try(delegate { files = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); })) return false;
            foreach (string file in files)
                if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                    clean &= Try(delegate { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); });
            foreach (string sub in subs)
            {
                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) clean &= Clear(sub, keep);
                // A folder that still holds this exe stays for the helper.
                if (!Try(delegate { Directory.Delete(sub); }) && !keep.StartsWith(sub + "\\", StringComparison.OrdinalIgnoreCase)) clean = false;
            }
            return clean;
        }

        // Whatever stops one removal (a file in use, no access, no cmd.exe) only leaves that part.
        static bool Try(Action a)
        {
            try { a(); return true; }
            catch (Exception) { return false; }
        }
    }
}
