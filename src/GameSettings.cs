using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PririRex
{
    // The game client's own settings file, metin2.cfg in the install folder: one "KEY value" a
    // line. Only the options on the board are read or changed; every other line stays as it is.
    class GameSettings
    {
        public class Option
        {
            public string Name, Text;
            internal string[] Keys;
            internal string[][] Choices;              // the values of Keys, one array per choice
            internal string[] Labels;                 // what the player reads for each choice
            internal int At;                          // the current choice, -1 when off the list
        }

        public readonly List<Option> Options;
        readonly string path;
        string[] lines;
        // Leading space and key, the key alone, the spacing after it, and the value.
        static readonly Regex Entry = new Regex(@"^(\s*(\S+))(\s*)(.*?)\s*$");

        static readonly string[] Sizes = { "800x600", "1024x768", "1280x720", "1280x800", "1280x1024", "1366x768",
                                           "1440x900", "1600x900", "1680x1050", "1920x1080", "2560x1440" };

        // Throws when the file can't be read, as before the first download.
        public GameSettings(string root)
        {
            path = Path.Combine(root, "metin2.cfg");
            lines = File.ReadAllLines(path);
            Options = new List<Option>
            {
                Make("Rezoluție", new[] { "WIDTH", "HEIGHT" }, Sizes.Select(s => s.Split('x')).ToArray(), Sizes),
                Make("Ecran", new[] { "WINDOWED" }, new[] { new[] { "0" }, new[] { "1" } }, new[] { "Complet", "Fereastră" }),
                Make("Umbre", new[] { "SHADOW_LEVEL" }, Range(6, 1, "0"),
                     new[] { "Fără", "Minime", "Slabe", "Medii", "Înalte", "Maxime" }),
                Make("Muzică", new[] { "MUSIC_VOLUME" }, Range(11, 0.1, "0.0"),
                     Enumerable.Range(0, 11).Select(i => i * 10 + "%").ToArray()),
                Make("Sunet", new[] { "VOICE_VOLUME" }, Range(6, 1, "0"),
                     Enumerable.Range(0, 6).Select(i => i + " / 5").ToArray()),
            };
        }

        // count values from 0, step apart, written as the file writes them.
        static string[][] Range(int count, double step, string format)
        {
            return Enumerable.Range(0, count).Select(i => new[] { (i * step).ToString(format, CultureInfo.InvariantCulture) }).ToArray();
        }

        Option Make(string name, string[] keys, string[][] choices, string[] labels)
        {
            var option = new Option { Name = name, Keys = keys, Choices = choices, Labels = labels };
            Find(option);
            return option;
        }

        // Moves the option to its previous (-1) or next (+1) choice, wrapping around, and writes
        // the file at once. A value off the list moves to the first or the last choice.
        public void Step(Option option, int way)
        {
            int n = option.Choices.Length;
            int next = option.At < 0 ? (way > 0 ? 0 : n - 1) : ((option.At + way) % n + n) % n;
            var changed = lines.ToList();
            for (int k = 0; k < option.Keys.Length; k++)
            {
                bool found = false;
                for (int i = 0; i < changed.Count; i++)
                {
                    Match m = Entry.Match(changed[i]);
                    if (!string.Equals(m.Groups[2].Value, option.Keys[k], StringComparison.OrdinalIgnoreCase)) continue;
                    // The key and the spacing after it stay; only the value is replaced.
                    changed[i] = m.Groups[1].Value + (m.Groups[3].Length > 0 ? m.Groups[3].Value : "\t") + option.Choices[next][k];
                    found = true;
                }
                if (!found) changed.Add(option.Keys[k] + "\t" + option.Choices[next][k]);
            }
            // The file is written before anything is kept, so a failed write changes nothing.
            File.WriteAllLines(path, changed);
            lines = changed.ToArray();
            Find(option);
        }

        // The first line with that key gives its value, null when there is none.
        string ValueOf(string key)
        {
            return lines.Select(line => Entry.Match(line))
                .Where(m => string.Equals(m.Groups[2].Value, key, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Groups[4].Value).FirstOrDefault();
        }

        // Numbers compare as numbers, so 0.50 is the choice 0.5.
        static bool Same(string a, string b)
        {
            double x, y;
            return a != null && (a == b || double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y) && Math.Abs(x - y) < 1e-6);
        }

        void Find(Option option)
        {
            string[] now = option.Keys.Select(ValueOf).ToArray();
            option.At = Array.FindIndex(option.Choices, c => c.Select((v, k) => Same(now[k], v)).All(x => x));
            option.Text = option.At >= 0 ? option.Labels[option.At] : now.All(v => v == null) ? "-" : string.Join("x", now.Select(v => v ?? "?"));
        }
    }
}
