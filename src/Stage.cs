/*
 * Builds a 1280x800 WPF canvas from commands in the embedded ui.layout.txt and animates it on
 * every render tick. The constructor reads the layout line by line, adding full-frame layers,
 * named pieces, board rectangles and empty flight canvases, and fills the flight canvases only
 * after the whole file is read, because fireflies and embers look up named pieces. Moving images
 * carry a Pose in their Tag, and the per-frame code positions them only by writing into that
 * Pose's transforms. Time comes from one stopwatch, with the step between frames capped at 0.1 s.
 * Stop detaches the frame handler from the static rendering event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace PririRex {
  // The animated stage behind the patcher. The rendering canvas covers the whole 1280x800 picture;
  //   its layers, the button boards and the flying things are read from ui/layout.txt, and every
  //   sprite is streamed from the assembly's ui.* resources.
  internal class Stage {
    public readonly Canvas Root = new Canvas {
      Width = 1280, Height = 800, ClipToBounds = true, Background = Brushes.Black
    };

    /// <summary>
    /// Filled from B lines; the int casts truncate toward zero, so 12.7 becomes 12.
    /// </summary>
    public readonly Dictionary<string, System.Drawing.Rectangle> Boards = new Dictionary<string, System.Drawing.Rectangle>();

    /// <summary>
    /// Shared by every Stage instance and keyed by file name without the ui. prefix.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> pictures = new Dictionary<string, BitmapSource>();

    /// <summary>
    /// A piece from an S line whose name is a key here gets a WindEffect, built from the named file
    /// and the four numbers in this order.
    /// </summary>
    static readonly Dictionary<string, (string File, double Frequency, double Amplitude, double Gust, double Harmonic)> Winds =
      new Dictionary<string, (string File, double Frequency, double Amplitude, double Gust, double Harmonic)> {
        { "Sakura", ("wind_sakura.png", .0085, .003, .8, 2) },
        { "BannerWhite", ("wind_banner_white.png", .04, .008, 1.3, 3.4) },
        { "BannerPole", ("wind_banner_pole.png", .015, .004, 1.1, 3) }
      };

    /// <summary>
    /// The TransformGroup applies scale, then rotation, then translation; X0 and Y0 let Place turn
    /// absolute positions into offsets.
    /// </summary>
    class Pose {
      public double X0, Y0; // where the image was placed on its canvas
      public readonly ScaleTransform S = new ScaleTransform();
      public readonly RotateTransform R = new RotateTransform();
      public readonly TranslateTransform T = new TranslateTransform();
    }

    /// <summary>
    /// Img stays null for pieces from A lines, which only record a box.
    /// </summary>
    class Piece {
      public Image Img;
      public double X, Y, W, H; // the picture's coordinates
    }
    // ---- what flies ------------------------------------------------------

    class Fly {
      public Image Img;
      public Rect Box;
      public double Size, Light, Speed, Jit, Bob;
      public double Px, Py, Vx, Vy, Tx, Ty;
      /// <summary>
      /// Cycle starts at int.MinValue so the first frame always decides On for the current blink
      /// cycle.
      /// </summary>
      public int Id, Cycle = int.MinValue;
      public bool On;
    }

    class Petal {
      public Image Img;
      public int I;
      public double X, Y, Vx, Vy, Size, Phase, Freq, Amp, Rot, VRot, Age, Aspect;
    }

    class Ember {
      public Image Img;
      /// <summary>
      /// X and Y are the spawn point; the drawn position is X + Vx * Age, so nothing is integrated
      /// per frame.
      /// </summary>
      public double X, Y, Vx, Vy, Size, Life, Age;
    }

    /// <summary>
    /// Named pieces from A, G and S lines; a later line with the same name replaces the earlier
    /// piece.
    /// </summary>
    readonly Dictionary<string, Piece> at = new Dictionary<string, Piece>();
    readonly List<WindEffect> winds = new List<WindEffect>();
    readonly List<Fly> flies = new List<Fly>();
    readonly List<Petal> petals = new List<Petal>();
    readonly List<Ember> embers = new List<Ember>();
    /// <summary>
    /// The fixed seed gives the same petals, embers and flies on every run.
    /// </summary>
    readonly Random rng = new Random(35);
    /// <summary>
    /// Every speed, size and offset in the tables below is multiplied by this factor.
    /// </summary>
    readonly double k = 800.0 / 1520;
    readonly double w = 1280, h = 800;
    readonly Stopwatch clock = Stopwatch.StartNew();

    public Stage() {
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      var fliers = new List<(string flight, Canvas into)>();
      using (var fs = typeof(Stage).Assembly.GetManifestResourceStream("ui.layout.txt"))
      using (var layout = new StreamReader(fs))
        for (string line; (line = layout.ReadLine()) != null;) {
          // Fields are split on single spaces, so a doubled space yields an empty field that
          // Number cannot parse.
          var p = line.Split(' ');
          // Invariant culture keeps the decimal point a dot whatever the system locale.
          double Number(int i) {
            return double.Parse(p[i], inv);
          }
          switch (p[0]) {
            case "L":
              // Added with moves false, so the layer has no Pose and must never be passed to
              // Place.
              Add(Root, p[1], 0, 0, w, h, false);
              break;
            case "B":
              Boards[p[1]] = new System.Drawing.Rectangle((int) Number(2), (int) Number(3), (int) Number(4), (int) Number(5));
              break;
            case "A":
              at[p[1]] = new Piece {
                X = Number(2), Y = Number(3), W = Number(4), H = Number(5)
              };
              break;
            case "G":
              // Every G piece shows light_flame.png stretched to the box on its line.
              at[p[1]] = new Piece {
                Img = Add(Root, "light_flame.png", Number(2), Number(3), Number(4), Number(5), true), X = Number(2), Y = Number(3), W = Number(4), H = Number(5)
              };
              break;
            case "F":
              // The canvas is added now so it stacks in layout order among the layers, but it is
              // filled only after the file ends.
              fliers.Add((p[1], Flight()));
              break;
            case "S":
              var piece = Add(Root, p[2], Number(3), Number(4), Number(5), Number(6));
              at[p[1]] = new Piece {
                Img = piece, X = Number(3), Y = Number(4), W = Number(5), H = Number(6)
              };
              if (Winds.TryGetValue(p[1], out var pennant)) {
                var wind = new WindEffect(Picture(pennant.File), pennant.Frequency, pennant.Amplitude, pennant.Gust, pennant.Harmonic);
                piece.Effect = wind;
                winds.Add(wind);
              }
              if (p[1].StartsWith("Mist"))
                piece.Opacity = .35;
              break;
            default:
              // Unknown commands and empty lines, whose first field is empty, are skipped.
              break;
          }
        }
      // Deferred because Hotaru needs StoneLGlow and StoneRGlow and SpawnEmber needs Logo, which
      // may appear after the F line.
      foreach (var (flight, into) in fliers)
        Fill(flight, into);
      // The handler stays attached to this static event until Stop is called.
      CompositionTarget.Rendering += Frame;
    }


    // One bitmap per sheet file, streamed from the assembly's resources, loaded once
    // (OnLoad, so the stream is read completely here), frozen and kept.
    public static BitmapSource Picture(string file) {
      // Later calls for the same file return the cached bitmap.
      if (pictures.TryGetValue(file, out var v))
        return v;
      var i = new BitmapImage();
      i.BeginInit();
      i.StreamSource = typeof(Stage).Assembly.GetManifestResourceStream("ui." + file);
      // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap unchangeable and
      // usable from other threads.
      i.CacheOption = BitmapCacheOption.OnLoad;
      i.EndInit();
      i.Freeze();
      return pictures[file] = i;
    }

    // The sub-picture stands where the layout has it, with an identity pose of its own
    // that the frame loop below overwrites.
    Image Add(Panel to, string file, double x, double y, double pw, double ph, bool moves = true) {
      var img = new Image {
        Source = Picture(file), Width = pw, Height = ph, Stretch = Stretch.Fill, IsHitTestVisible = false
      };
      // Low-quality scaling keeps per-frame resampling of the many stretched sprites cheap.
      RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.LowQuality);
      Canvas.SetLeft(img, x);
      Canvas.SetTop(img, y);
      // Only images added with moves true get a Pose; PoseOf, Place and Hang cast the Tag and need
      // one.
      if (moves) {
        var pose = new Pose {
          X0 = x, Y0 = y
        };
        var g = new TransformGroup();
        g.Children.Add(pose.S);
        g.Children.Add(pose.R);
        g.Children.Add(pose.T);
        img.RenderTransform = g;
        img.Tag = pose;
      }
      to.Children.Add(img);
      return img;
    }


    // What flies, and the smoke.
    Canvas Flight() {
      // Hit testing is off so the overlay never takes mouse input from what lies beneath.
      var c = new Canvas {
        IsHitTestVisible = false
      };
      Root.Children.Add(c);
      return c;
    }

    /// <summary>
    /// Uniform in [a, b); with a greater than b it still works and yields values in (b, a].
    /// </summary>
    double U(double a, double b) => a + rng.NextDouble() * (b - a);

    void Fill(string flight, Canvas into) {
      switch (flight) {
        case "FirefliesFar":
          // Arguments are count per side, size range, brightness, sprite, speed range, then the
          // zone: x from, x to, y from, y to, measured from a glow centre before scaling.
          Hotaru(into, 8, 18, 26, .75, "light_fly_far.png", 6, 12, 40, 460, -200, 50);
          break;
        case "Fireflies":
          Hotaru(into, 4, 32, 46, 1, "light_fly.png", 8, 16, -60, 300, -80, 170);
          break;
        case "Petals":
          // Fourteen petals cycle through four sprites, so petal 5 uses petal_1.png.
          for (var i = 0; i < 14; i++) {
            var aspect = (double) Picture("petal_" + i % 4 + ".png").PixelHeight / Picture("petal_" + i % 4 + ".png").PixelWidth;
            var p = new Petal {
              I = i, Aspect = aspect
            };
            p.Img = Add(into, "petal_" + i % 4 + ".png", 0, 0, 10, 10);
            SpawnPetal(p, true);
            petals.Add(p);
          }
          break;
        case "Embers":
          for (var i = 0; i < 8; i++) {
            var e = new Ember {
              Img = Add(into, "light_ember.png", 0, 0, 8, 8)
            };
            SpawnEmber(e, true);
            embers.Add(e);
          }
          break;
      }
    }

    void Hotaru(Canvas into, int count, double s0, double s1, double light, string sprite, double v0, double v1,
                params double[] zone) {
      // Left flies wander around the centre of StoneLGlow and right flies around the centre of
      // StoneRGlow.
      var sides = new[] { "StoneLGlow", "StoneRGlow" }.Select(n => at[n]).Select(g => new Point(g.X + g.W / 2, g.Y + g.H / 2)).ToArray();
      for (int j = 0; j < 2 * count; j++) {
        var m = sides[j % 2];
        // Even j goes left with dir 1, odd j right with dir -1, which mirrors the zone's x range.
        // For FirefliesFar on the left, x runs from centre + 40k to centre + 460k; on the right,
        // from centre - 460k to centre - 40k.
        var dir = j % 2 == 0 ? 1 : -1;
        // Min and Max below order the two edges, because mirroring swaps them.
        var ax = m.X + dir * zone[0] * k;
        var bx = m.X + dir * zone[1] * k;
        var box = new Rect(new Point(Math.Min(ax, bx), m.Y + zone[2] * k), new Point(Math.Max(ax, bx), m.Y + zone[3] * k));
        var size = U(s0, s1) * k * 2.2;
        var f = new Fly {
          Box = box, Size = size, Light = light, Speed = U(v0, v1) * k * 2.2, Jit = U(-1, 1), Bob = U(0, 6.283), Id = flies.Count,
          Px = U(box.Left, box.Right), Py = U(box.Top, box.Bottom), Tx = U(box.Left, box.Right), Ty = U(box.Top, box.Bottom)
        };
        f.Img = Add(into, sprite, 0, 0, size, size);
        f.Img.Opacity = 0; // the flight alone lights it, so that only the present ones glow
        flies.Add(f);
      }
    }


    void SpawnPetal(Petal p, bool initial) {
      // Each respawn draws a new size, speed, start point and sway, so no two passes of the same
      // petal look alike.
      p.Size = U(13, 26) * k * 1.6;
      p.Vx = U(26, 62) * k;
      p.Vy = U(30, 58) * k;
      p.X = U(.02, .27) * w;
      p.Y = U(.02, .30) * h;
      if (initial) {
        // On the first fill, each petal is pushed forward along its own path so the screen starts
        // populated. With Vx 40, Vy 50 and back 200, X grows by 160 and Y by 200.
        var back = U(0, .7) * h;
        p.X += back * p.Vx / p.Vy;
        p.Y += back;
      }
      p.Phase = U(0, 6.28);
      p.Freq = U(.5, 1.3);
      p.Amp = U(12, 34) * k;
      p.Rot = U(0, 360);
      p.VRot = U(-70, 70);
      // An initial Age of 9 is well past the 0.8 s fade-in, so the first petals show at full
      // strength.
      p.Age = initial ? 9 : 0;
      p.Img.Width = p.Size;
      p.Img.Height = p.Size * p.Aspect;
    }

    void SpawnEmber(Ember e, bool initial) {
      var logo = at["Logo"];
      // Offsets are scaled by the logo's drawn width over 1664; a logo 832 wide gives g = 0.5 and
      // an x offset of 150 to 675.
      var g = logo.W / 1664;
      e.X = logo.X + U(300, 1350) * g;
      e.Y = logo.Y + U(520, 640) * g;
      e.Vx = U(6, 16) * k * 1.6;
      // Vy is negative, so embers rise.
      e.Vy = -U(14, 30) * k * 1.6;
      e.Size = U(5, 11) * k * 2.5;
      e.Life = U(1.2, 2.4);
      // Initial embers start at a random age, so their lives are staggered.
      e.Age = initial ? U(0, e.Life) : 0;
      e.Img.Width = e.Img.Height = e.Size;
    }

    // ---- per frame --------------------------------------------------------

    double last;
    public int Frames;
    public double WorkMs;
    static double Flick(double t, int i, double strength) {
      // The two sines stay within -0.2..0.2 in sum, so the result lies between 0.6 and 1.0 times
      // strength.
      return strength * (.8 + .14 * Math.Sin(t * 1.9 + i * 1.7 + .6) + .06 * Math.Sin(t * 4.7 + i * 2.9));
    }

    static Pose PoseOf(Image img) {
      return (Pose) img.Tag;
    }

    /// <summary>
    /// Writes only the translation, the difference from the spot where Add placed the image; flies
    /// and petals were added at 0,0, so for them T equals the target position.
    /// </summary>
    static void Place(Image img, double x, double y) {
      var p = PoseOf(img);
      p.T.X = x - p.X0;
      p.T.Y = y - p.Y0;
    }

    /// <summary>
    /// Puts the piece's top centre at (px, py), rotates it by th degrees about that point, and
    /// returns where the offset (dx, dy) from the pivot lands after the same rotation, so an
    /// attached glow can follow the swing.
    /// </summary>
    static Point Hang(Piece p, double px, double py, double th, double dx = 0, double dy = 0) {
      Place(p.Img, px - p.W / 2, py);
      var r = PoseOf(p.Img).R;
      r.CenterX = p.W / 2;
      r.CenterY = 0;
      r.Angle = th;
      var a = th * Math.PI / 180;
      return new Point(px + dx * Math.Cos(a) - dy * Math.Sin(a), py + dx * Math.Sin(a) + dy * Math.Cos(a));
    }

    void Frame(object sender, EventArgs e) {
      // WorkMs is added even when Animate throws, so WorkMs / Frames gives the mean cost of a
      // frame.
      var sw = Stopwatch.StartNew();
      try {
        Animate();
      } finally {
        WorkMs += sw.Elapsed.TotalMilliseconds;
      }
    }

    void Animate() {
      // The 0.1 s cap keeps a stalled frame from throwing petals and flies far off their paths.
      double t = clock.Elapsed.TotalSeconds, dt = Math.Min(.1, t - last);
      last = t;
      Frames++;
      foreach (var wind in winds)
        wind.Seconds = t;

      // Three cloud bands, each drifting at its own rate and wrapping on its own clock.
      for (var i = 0; i < 3; i++) {
        var c = at["Cloud" + i];
        double cw = w + c.W;
        // Wraps over w + c.W so a cloud re-enters fully off-screen at the left. With c.X 100, c.W
        // 400 and t 0, cx = 500 % 1680 - 400 = 100, its layout position.
        var cx = (c.X + c.W + t * new[] { 3.0, 4.5, 6 }[i] * k) % cw - c.W;
        Place(c.Img, cx, c.Y);
      }

      foreach (var (name, speed) in new[] { ("Mist0", 9.0), ("Mist1", -6.0) }) {
        // The double modulo keeps a negative speed such as -6 in [0, w); the B copy sits one width
        // to the left so the two tile across the screen.
        var mx = ((t * speed * k) % w + w) % w;
        Place(at[name + "A"].Img, mx, at[name + "A"].Y);
        Place(at[name + "B"].Img, mx - w, at[name + "B"].Y);
      }

      // The glows beat slowly; each keeps the tightness of its own.
      (string, double, string, double)[] flicks = {
        ("StoneLGlow", .34, "StoneLStreak", 1.3), ("StoneRGlow", .28, "StoneRStreak", 1.3),
        ("CardGlowL", .36, "CardStreakL", .6), ("CardGlowR", .36, "CardStreakR", .6)
      };
      for (int i = 0; i < flicks.Length; i++) {
        var (glow, strength, streak, tighter) = flicks[i];
        // Passing the index shifts each glow's phase, so the four do not beat together.
        var f = Flick(t, i, strength);
        at[glow].Img.Opacity = Math.Min(1, f);
        at[streak].Img.Opacity = Math.Min(1, f * tighter);
      }

      // The lantern above the gate, and the two lanterns on the boards with their tassels.
      {
        var lantern = at["Chochin0"];
        var lanternGlow = at["ChochinGlow0"];
        // Angle in degrees; since the sines' weights sum to 1.35, the swing never exceeds 5.5
        // degrees.
        double th = 5.5 * (Math.Sin(t * .85 + .4) + .35 * Math.Sin(t * .85 * 2.3 + .68)) / 1.35;

        // dx and dy give the glow centre relative to the lantern's top centre, so the glow tracks
        // the swinging lantern.
        var pivot = Hang(lantern, lantern.X + lantern.W / 2, lantern.Y, th, lanternGlow.X + lanternGlow.W / 2 - (lantern.X + lantern.W / 2),
                         lanternGlow.Y + lanternGlow.H / 2 - lantern.Y);
        Place(lanternGlow.Img, pivot.X - lanternGlow.W / 2, pivot.Y - lanternGlow.H / 2);
        lanternGlow.Img.Opacity = .42 * (.8 + .14 * Math.Sin(t * 2.1) + .06 * Math.Sin(t * 5.3));

        for (var i = 0; i < 2; i++) {
          var side = i == 0 ? "L" : "R";
          var cardLantern = at["CardLantern" + side];
          var tassel = at["CardTassel" + side];
          var cardGlow = at["CardGlow" + side];
          var drift = i == 0 ? 0 : 1.9;
          var ac = 2.4 * (Math.Sin(t * .95 + drift) + .3 * Math.Sin(t * .95 * 2.1 + drift * 1.3)) / 1.3;
          // The tassel adds its own faster sway on top of the lantern's angle.
          var ang = ac + 1.44 * Math.Sin(t * .95 * 1.4 - .9 + drift);
          var pv = Hang(cardLantern, cardLantern.X + cardLantern.W / 2, cardLantern.Y, ac, cardGlow.X + cardGlow.W / 2 - (cardLantern.X + cardLantern.W / 2),
                        cardGlow.Y + cardGlow.H / 2 - cardLantern.Y);
          var s = ac * Math.PI / 180;

          // Hangs the tassel from the lantern's bottom centre: the point H below the pivot,
          // rotated by ac, lies at (-H sin s, H cos s) from the pivot.
          Hang(tassel, cardLantern.X + cardLantern.W / 2 - cardLantern.H * Math.Sin(s), cardLantern.Y + cardLantern.H * Math.Cos(s), ang);
          Place(cardGlow.Img, pv.X - cardGlow.W / 2, pv.Y - cardGlow.H / 2);
        }

        // The loose petals, each with its own skew on its own clock.
        foreach (var q in petals) {
          q.Age += dt;
          q.X += q.Vx * dt;
          q.Y += q.Vy * dt;
          q.Rot += q.VRot * dt;
          // A petal is recycled once it passes 102% of the height or 103% of the width.
          if (q.Y > h * 1.02 || q.X > w * 1.03)
            SpawnPetal(q, false);
          // The flutter squash stays between 0.55 and 1.
          var squash = .55 + .45 * Math.Abs(Math.Cos(t * q.Freq * 2.2 + q.Phase));
          Place(q.Img, q.X + q.Amp * Math.Sin(t * q.Freq + q.Phase) - q.Size / 2, q.Y - q.Size * q.Aspect / 2);
          var p = PoseOf(q.Img);
          p.S.CenterX = p.R.CenterX = q.Size / 2;
          p.S.CenterY = p.R.CenterY = q.Size * q.Aspect / 2;
          p.S.ScaleY = squash;
          p.R.Angle = q.Rot + 25 * Math.Sin(t * q.Freq * 2 + q.Phase);
          // Fades in over the first 0.8 s of age and fades out across the bottom tenth of the
          // height.
          q.Img.Opacity = Math.Min(1, q.Age / .8) * Math.Min(1, Math.Max(0, (h - q.Y) / (.1 * h)));
        }

        // The embers, one life at a time.
        foreach (var g in embers) {
          g.Age += dt;
          if (g.Age >= g.Life)
            SpawnEmber(g, false);
          var u = g.Age / g.Life;
          // An ember shrinks to 60% of its size by the end of its life; its opacity below is zero
          // at birth and death and peaks at mid-life.
          var r = g.Size * (1 - .4 * u);
          var p = PoseOf(g.Img);
          p.S.ScaleX = p.S.ScaleY = r / g.Size;
          p.S.CenterX = p.S.CenterY = g.Size / 2;
          Place(g.Img, g.X + g.Vx * g.Age - g.Size / 2, g.Y + g.Vy * g.Age - g.Size / 2);
          g.Img.Opacity = Math.Pow(Math.Sin(Math.PI * u), 1.5);
        }

        // The fireflies wander between random points in their box and blink on their own cycle.
        foreach (var f in flies) {
          double fx = f.Tx - f.Px, fy = f.Ty - f.Py;
          var dist = Math.Sqrt(fx * fx + fy * fy);
          // On reaching within 10k of the target, a new target is chosen; zeroing the offset and
          // setting dist to 1 avoids dividing by zero and makes this frame's desired velocity
          // zero.
          if (dist < 10 * k) {
            f.Tx = U(f.Box.Left, f.Box.Right);
            f.Ty = U(f.Box.Top, f.Box.Bottom);
            fx = fy = 0;
            dist = 1;
          }
          // Blink cycles last 2.6 s and are offset by Jit; phase is the time within the current
          // cycle and lane counts cycles.
          double phase = ((t + f.Jit) % 2.6 + 2.6) % 2.6, lane = Math.Floor((t + f.Jit) / 2.6);
          if (lane != f.Cycle) {
            f.Cycle = (int) lane;
            // A fixed hash of the cycle and Id decides whether the fly lights; residues 20 to 99,
            // 80 of 100, light it.
            f.On = (((long) lane * 7919 + (long) f.Id * 104729) % 100 + 100) % 100 >= 20;
          }
          // Eases in over 0.45 s, holds until 0.9 s, smooths down to zero at 1.9 s, and stays dark
          // until the cycle ends.
          var glow = f.On && phase < 1.9 ? phase < .45 ? 1 - (1 - phase / .45) * (1 - phase / .45)
                     : phase < .9 ? 1 : 1 - Smooth((phase - .9) / 1.0) : 0;
          // Blends the velocity toward the target direction at Speed, about 0.7 of the way per
          // second.
          var turn = Math.Min(1, dt * .7);
          f.Vx += (fx / dist * f.Speed - f.Vx) * turn;
          f.Vy += (fy / dist * f.Speed - f.Vy) * turn;
          f.Px += f.Vx * dt;
          // A lit fly drifts upward by up to 7k per second, in proportion to its glow.
          f.Py += (f.Vy - 7 * k * glow) * dt;
          Place(f.Img, f.Px - f.Size / 2, f.Py + 3 * k * Math.Sin(t * 1.1 + f.Bob) - f.Size / 2);
          f.Img.Opacity = f.Light * glow;
        }
      }
    }

    /// <summary>
    /// Smoothstep: 0 gives 0, 0.5 gives 0.5, 1 gives 1, with zero slope at both ends.
    /// </summary>
    static double Smooth(double u) => u * u * (3 - 2 * u);

    public void Stop() {
      CompositionTarget.Rendering -= Frame;
    }
  }
}
