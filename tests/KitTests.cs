/*
 * Checks the embedded UI resources and the Kit drawing helpers. Every file named by the layout
 * text, plus fixed lists of effect files and kit pictures, must be embedded under the "ui."
 * prefix. Every piece, board and flight name the layout uses must belong to the names listed here.
 * Kit.Img must return one cached image per name, and Slice3 must scale its end caps with the
 * target height.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace PririRex.Tests
{
    public class KitTests
    {
        // What Stage, PatcherForm and EmberBar look up by name.
        static readonly string[] Pieces = { "Cloud0", "Cloud1", "Cloud2", "Mist0A", "Mist0B", "Mist1A", "Mist1B", "StoneLStreak",
            "StoneRStreak", "CardStreakL", "CardStreakR", "Chochin0", "CardLanternL", "CardLanternR", "CardTasselL", "CardTasselR",
            "Sakura", "BannerWhite", "BannerPole", "StoneLGlow", "StoneRGlow", "CardGlowL", "CardGlowR", "ChochinGlow0", "Logo" };
        /// <summary>
        /// Names allowed on B lines of the layout.
        /// </summary>
        static readonly string[] Boards = { "LoginBoard", "SavedBoard", "ChannelBoard" };
        /// <summary>
        /// Names allowed on F lines of the layout.
        /// </summary>
        static readonly string[] Flights = { "FirefliesFar", "Fireflies", "Petals", "Embers" };
        /// <summary>
        /// Loaded by file name outside the layout, so they are checked against the embedded set
        /// separately.
        /// </summary>
        static readonly string[] Files = { "light_flame.png", "light_fly.png", "light_fly_far.png", "light_ember.png", "petal_0.png",
            "petal_1.png", "petal_2.png", "petal_3.png", "wind_sakura.png", "wind_banner_white.png", "wind_banner_pole.png",
            "wind.ps", "music.wav" };
        /// <summary>
        /// Each of these gets ".png" and the "ui." prefix in the embedded check, and each is loaded
        /// and cached in the second test.
        /// </summary>
        static readonly string[] KitPictures = { "row", "btn_0", "btn_1", "gem_off", "gem_green", "gem_yellow", "gem_red", "board", "divider", "x" };

        [Fact]
        public void EveryResourceAndPieceTheWindowOpensWithIsThere()
        {
            var assembly = typeof(Kit).Assembly;
            var embedded = new HashSet<string>(assembly.GetManifestResourceNames());
            List<string[]> layout;
            // Each nonblank line is trimmed and split on single spaces, and field 0 is the line's
            // kind.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream("ui.layout.txt")))
                layout = reader.ReadToEnd().Split('\n').Where(l => l.Trim() != "").Select(l => l.Trim().Split(' ')).ToList();
            // L lines name a file in field 1, while S lines name a file in field 2 because their
            // field 1 is the piece name.
            var files = layout.Where(p => p[0] == "L").Select(p => p[1]).Concat(layout.Where(p => p[0] == "S").Select(p => p[2]));

            // Without this, an empty or misread layout would let every check below pass vacuously.
            Assert.Contains(layout, p => p[0] == "L");
            foreach (string file in files.Concat(Files).Concat(KitPictures.Select(n => n + ".png")))
                Assert.Contains("ui." + file, embedded);
            // "SAG".Contains is a substring test, so S, A and G lines all count, and their field 1
            // must be one of Pieces.
            Assert.Subset(new HashSet<string>(layout.Where(p => "SAG".Contains(p[0])).Select(p => p[1])), new HashSet<string>(Pieces));
            Assert.Subset(new HashSet<string>(layout.Where(p => p[0] == "B").Select(p => p[1])), new HashSet<string>(Boards));
            Assert.Subset(new HashSet<string>(layout.Where(p => p[0] == "F").Select(p => p[1])), new HashSet<string>(Flights));
        }

        [Fact]
        public void KitPicturesLoadAndSlice3KeepsTheCapsInShape()
        {
            using (var canvas = new Bitmap(300, 40))
            using (var g = Graphics.FromImage(canvas))
            {
                // Getting the same reference twice shows that Img loads each picture once and
                // reuses it.
                foreach (string name in KitPictures)
                    Assert.Same(Kit.Img(name), Kit.Img(name));
                // Smoke calls on real pictures that only need to draw without throwing.
                Kit.Slice3(g, Kit.Img("row"), new Rectangle(0, 0, 300, 40), 50);
                Kit.Slice3(g, Kit.Img("btn_0"), new Rectangle(0, 0, 300, 40), 90);
                Kit.Draw(g, "divider", 0, 0, 300);

                // Left cap red, middle green, right cap blue: at twice the height the caps are 100 wide.
                using (var strip = new Bitmap(120, 20))
                {
                    // Builds a 120x20 strip: columns 0-49 red, 50-69 lime, 70-119 blue. At a
                    // target height of 40, twice 20, the 50-pixel caps become 100 wide, so red
                    // fills 0-99, lime stretches over 100-199 and blue fills 200-299.
                    for (int x = 0; x < 120; x++)
                        for (int y = 0; y < 20; y++)
                            strip.SetPixel(x, y, x < 50 ? Color.Red : x < 70 ? Color.Lime : Color.Blue);
                    Kit.Slice3(g, strip, new Rectangle(0, 0, 300, 40), 50);
                }
                // Samples sit 10 pixels either side of each cap boundary at mid height, so a cap
                // left unscaled at 50 wide would turn 90 lime.
                Assert.Equal(Color.Red.ToArgb(), canvas.GetPixel(90, 20).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), canvas.GetPixel(110, 20).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), canvas.GetPixel(190, 20).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), canvas.GetPixel(210, 20).ToArgb());
            }
        }
    }
}
