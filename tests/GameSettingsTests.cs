/*
 * Checks that GameSettings reads a config file in a folder into an ordered list of options with
 * display text. It also checks that stepping an option rewrites only the lines for that option's
 * own keys, wraps at either end, and appends a key the file lacks. xUnit builds a new instance for
 * each test, so each test gets a fresh temp folder with a seven-line config that Dispose removes
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PririRex.Tests
{
    public class GameSettingsTests : IDisposable
    {
        /// <summary>
        /// A random folder name per instance keeps parallel tests from sharing one config file.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string Cfg { get { return Path.Combine(root, "metin2.cfg"); } }

        public GameSettingsTests()
        {
            Directory.CreateDirectory(root);
            // These values must produce the texts asserted in ReadsTheOptionsInBoardOrder: for
            // example, MUSIC_VOLUME 0.500 shows as "50%" and VOICE_VOLUME 5 as "5 / 5".
            File.WriteAllLines(Cfg, new[] { "WIDTH\t\t1024", "HEIGHT\t\t768", "BPP\t\t32", "WINDOWED\t0", "SHADOW_LEVEL\t3", "MUSIC_VOLUME\t0.500", "VOICE_VOLUME\t5" });
        }

        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>
        /// Single throws on a missing or duplicated name, so a renamed option fails here rather
        /// than later.
        /// </summary>
        static GameSettings.Option Named(GameSettings s, string name) { return s.Options.Single(o => o.Name == name); }

        [Fact]
        public void ReadsTheOptionsInBoardOrder()
        {
            var settings = new GameSettings(root);
            // WIDTH and HEIGHT fold into one option, and BPP has no option, so seven lines give
            // five options.
            Assert.Equal(new[] { "Rezoluție", "Ecran", "Umbre", "Muzică", "Sunet" }, settings.Options.Select(o => o.Name));
            Assert.Equal(new[] { "1024x768", "Complet", "Medii", "50%", "5 / 5" }, settings.Options.Select(o => o.Text));
        }

        [Fact]
        public void StepsWriteOnlyTheirOwnLines()
        {
            var settings = new GameSettings(root);
            // Stepping forward from 1024x768 gives 1280x720, which changes both the WIDTH and
            // HEIGHT lines and keeps their double tab.
            settings.Step(Named(settings, "Rezoluție"), 1);
            settings.Step(Named(settings, "Umbre"), -1);
            // Every untouched line, including BPP, which no option reads, must come back exactly
            // as written.
            Assert.Equal(new[] { "WIDTH\t\t1280", "HEIGHT\t\t720", "BPP\t\t32", "WINDOWED\t0", "SHADOW_LEVEL\t2", "MUSIC_VOLUME\t0.500", "VOICE_VOLUME\t5" },
                File.ReadAllLines(Cfg));
            // A fresh instance rereads the file, which shows the step was saved and not only held
            // in memory.
            Assert.Equal("1280x720", new GameSettings(root).Options[0].Text);
        }

        [Fact]
        public void StepsWrapAroundAndAddAMissingKey()
        {
            // This file uses single-space separators and has no WINDOWED key.
            File.WriteAllLines(Cfg, new[] { "WIDTH 1024", "HEIGHT 768", "VOICE_VOLUME 5" });
            var settings = new GameSettings(root);
            // Stepping voice up from 5 wraps it to 0, and the rewritten line keeps the file's
            // single space.
            settings.Step(Named(settings, "Sunet"), 1);
            Assert.Equal("0 / 5", Named(settings, "Sunet").Text);
            settings.Step(Named(settings, "Ecran"), -1);
            Assert.Equal("Fereastră", Named(settings, "Ecran").Text);
            // The missing WINDOWED key is appended as the last line with a tab separator, after
            // the existing lines.
            Assert.Equal(new[] { "WIDTH 1024", "HEIGHT 768", "VOICE_VOLUME 0", "WINDOWED\t1" }, File.ReadAllLines(Cfg));
        }

        [Fact]
        public void NoFileBeforeTheFirstDownload()
        {
            // Without the config, the constructor throws an IOException-derived exception instead
            // of falling back to defaults.
            File.Delete(Cfg);
            Assert.ThrowsAny<IOException>(() => new GameSettings(root));
        }
    }
}
