/*
 * Runs a single borderless window that finds or installs a game client, fetches a release list
 * whose signature it checks against a built-in RSA public key, brings every listed file up to the
 * listed SHA-256 and then launches the client. The window is a WPF scene hosted in Windows Forms:
 * each render frame animates a few elements and re-rasterises one GDI+ overlay only when dirty is
 * set. Network and disk work runs on pool threads under Guard, and those threads change what is
 * shown only by posting through Ui, so drawn state is touched on the UI thread. Control goes from
 * Start either to the folder chooser and Install or straight on, then to Connect and RunUpdate.
 * The same exe, started elevated with --setup, only prepares a folder, and with --uninstall opens
 * straight to the removal question.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PririRex
{
    // One window that does all of it: asks where to install, downloads,
    // verifies, and hands over to the game.
    class PatcherForm : KitForm
    {
        /// <summary>
        /// Lays out every rectangle in the fixed 1280 by 800 drawing space relative to the three
        /// boards the stage provides, builds the WPF layers, wires mouse and render events, and
        /// leaves the real work to Shown. The client area is scaled by the screen's DPI so the
        /// drawing space fills it at any scale.
        /// </summary>
        public PatcherForm(bool uninstallOnly = false) : base(new Size(W, H))
        {
            this.uninstallOnly = uninstallOnly; Text = "RALTEFEN AutoPatcher"; StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(exePath);
            // dpi is the screen scale against 96: at 144 DPI it is 1.5, so the 1280 by 800 space
            // becomes a 1920 by 1200 client area on the next line.
            using (var g = CreateGraphics()) dpi = g.DpiX / 96f;
            ClientSize = new Size((int)Math.Round(W * dpi), (int)Math.Round(H * dpi));
            card = stage.Boards["LoginBoard"]; left = stage.Boards["SavedBoard"]; right = stage.Boards["ChannelBoard"];
            // The folder well, the link under it and the main button are placed from the login
            // board's corner, so moving that board moves all three; the change link sits 8 units
            // under the well, flush with its right edge.
            well = new Rectangle(card.X + 40, card.Y + 150, card.Width - 80, 38);
            change = new Rectangle(well.Right - 92, well.Bottom + 8, 92, 20);
            button = new Rectangle(card.X + (card.Width - 240) / 2, card.Y + 246, 240, 52);
            // Five setting rows, 30 high and 34 apart, start 94 units below the left board's top;
            // row 2, for example, begins at left.Y + 162.
            for (int i = 0; i < rows.Length; i++)
                rows[i] = new Rectangle(left.X + 16, left.Y + 94 + 34 * i, left.Width - 32, 30);

            // The three tools get the widths their own words need.
            using (var g = CreateGraphics())
            {
                // MeasureString returns device pixels, so each width is turned back into layout
                // units by 96 / DpiX, then given 15% plus 8 units of slack so the carved text,
                // drawn with NoClip, has room around it.
                int[] widths = ToolNames.Select(tt => (int)Math.Ceiling(g.MeasureString(tt, Kit.Small).Width * 96f / g.DpiX * 1.15) + 8).ToArray();
                // The three tools and their two 14-unit gaps are centred as one group: with widths
                // 50, 50 and 90 the group is 218 wide and starts (card.Width - 218) / 2 in from
                // the card's left.
                int tx = card.X + (card.Width - widths.Sum() - 14 * (tools.Length - 1)) / 2;
                for (int i = 0; i < tools.Length; i++) { tools[i] = new Rectangle(tx, card.Y + 318, widths[i], 20); tx += widths[i] + 14; }
            }
            // The corner buttons sit at fixed layout positions near the top right, 32 units apart
            // going left from close; Corner and HitTest use these same three rectangles.
            close = new Rectangle(1218, 32, 26, 26);
            minimize = new Rectangle(1186, 32, 26, 26);
            music = new Rectangle(1154, 32, 26, 26);

            // A real text box, in the game's own colours, for the folder.
            folder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 12, 8));
            // The box's colours come from the same Config colours the painted text uses, so the
            // editable path looks like part of the board.
            folder.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(Config.Beige.R, Config.Beige.G, Config.Beige.B));
            folder.CaretBrush = folder.Foreground;
            folder.SelectionBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(Config.Gold.R, Config.Gold.G, Config.Gold.B));
            folder.BorderThickness = new System.Windows.Thickness(0);
            folder.FontFamily = new System.Windows.Media.FontFamily("Tahoma");
            folder.FontWeight = System.Windows.FontWeights.Bold;
            folder.FontSize = 12;
            // The box fills the well less 14 units of margin on each side and sits 10 units below
            // its top, over the row image PaintOverlay draws there while choosing.
            folder.Width = well.Width - 28;
            // Hidden until Start opens the chooser; ShowAsk hides it too and OnPress restores
            // whatever it was through Question.FolderWas.
            folder.Visibility = System.Windows.Visibility.Hidden;
            System.Windows.Controls.Canvas.SetLeft(folder, well.X + 14);
            System.Windows.Controls.Canvas.SetTop(folder, well.Y + 10);
            // Each keystroke marks the overlay dirty so the free-space line under the well is
            // recomputed for the new path on the next frame.
            folder.TextChanged += delegate { dirty = true; };

            // The ember bar spans the well, 4 units down and 30 high; Frame feeds it progress and
            // the busy flag every frame.
            bar = new EmberBar(new Rectangle(well.X, well.Y + 4, well.Width, 30), dpi);
            readyGlow.Source = Stage.Picture("light_flame.png");
            readyGlow.Width = button.Width * 1.5; readyGlow.Height = button.Height * 2.6;
            System.Windows.Controls.Canvas.SetLeft(readyGlow, button.X + button.Width / 2.0 - readyGlow.Width / 2);
            System.Windows.Controls.Canvas.SetTop(readyGlow, button.Y + button.Height / 2.0 - readyGlow.Height / 2);
            // The order of these Add calls is the stacking order: the glow and the bar lie beneath
            // the status image, the overlay covers all three, and the folder box comes last so it
            // stays on top and keeps taking typing.
            stage.Root.Children.Add(readyGlow);
            stage.Root.Children.Add(bar.Root);

            statusBox = new Rectangle(card.X + 16, card.Y + 62, card.Width - 32, 90);
            System.Windows.Controls.Canvas.SetLeft(statusImg, statusBox.X); System.Windows.Controls.Canvas.SetTop(statusImg, statusBox.Y);
            statusImg.Width = statusBox.Width; statusImg.Height = statusBox.Height;
            stage.Root.Children.Add(statusImg);

            stage.Root.Children.Add(overlay); stage.Root.Children.Add(folder);
            host.Child = stage.Root;
            Controls.Add(host);
            // Mouse positions are read in stage.Root's coordinates and truncated to whole units,
            // then compared with the layout rectangles by HitTest.
            stage.Root.MouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e) { Hover(Pt(e.GetPosition(stage.Root))); };
            stage.Root.MouseLeave += delegate { Hover(null); };
            // A press that OnPress does not claim, such as one on empty board, drags the window
            // instead.
            stage.Root.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            { if (!OnPress(Pt(e.GetPosition(stage.Root)))) Kit.Drag(this); };

            // Frame runs once per WPF render frame for as long as the window lives; FormClosing
            // unhooks it from the static event.
            System.Windows.Media.CompositionTarget.Rendering += Frame;
            Shown += delegate
            {
                Activate();
                if (Music.On) Music.Play();
                if (uninstallOnly)
                {
                    // AutoPatcher.exe --uninstall: the install is the exe's own folder.
                    root = Path.GetDirectoryName(exePath);
                    // Uninstall mode skips the worker entirely: no connection and no update, only
                    // the question, whose answer closes the window.
                    status = "Dezinstalează RALTEFEN"; detail = ""; AskUninstall();
                    return;
                }
                // Start goes to a pool thread under Guard, so the window keeps drawing while it
                // probes disk, registry and network, and a failure becomes a red status with a
                // retry button.
                Task.Run(delegate { Guard(Start); });
            };
            // closing is set first because download loops, Ask and Ui all poll it to stop without
            // touching a window that is going away.
            FormClosing += delegate { closing = true; stage.Stop(); System.Windows.Media.CompositionTarget.Rendering -= Frame; Music.Close(); };
        }

        // The window is laid out in a drawing space of this many pixels and drawn
        // on at the screen's own scale.
        public const int W = 1280, H = 800;

        /// <summary>
        /// The order carries the meaning: OnPress treats tool_0 as a fresh check of every file,
        /// tool_1 as opening the install folder and tool_2 as the uninstall question.
        /// </summary>
        static readonly string[] ToolNames = { "Repară", "Folder", "Dezinstalează" };
        /// <summary>
        /// Size of the question board in layout units; ShowAsk centres it and insets its face from
        /// it.
        /// </summary>
        static readonly Size BoardSize = new Size(520, 518);

        readonly Rectangle card, left, right;
        readonly Rectangle button, well, change, close, minimize, music;
        /// <summary>
        /// Setting rows on the left board; PaintOverlay and HitTest show at most this many options
        /// even if GameSettings has more.
        /// </summary>
        readonly Rectangle[] rows = new Rectangle[5];
        readonly Rectangle[] tools = new Rectangle[ToolNames.Length];
        /// <summary>
        /// Status image bounds, the key of what it now shows, whether it is fading out, and when
        /// the current fade began; -9 makes any first fade read as long finished.
        /// </summary>
        Rectangle statusBox; string statusShown; bool statusOut; double statusAt = -9;
        EmberBar bar;
        readonly float dpi;
        readonly string exePath = Application.ExecutablePath;
        string status = "Pornesc...", detail = "";
        Color statusColor = Config.Gold;
        /// <summary>
        /// Right-board rows by index: Connect sets row 0, RunUpdate rows 1 and 2, and the download
        /// speed report row 3; an empty value draws no text.
        /// </summary>
        readonly string[] rowLabel = { "Server", "Versiune", "Fișiere", "Viteză" };
        readonly string[] rowValue = { "", "", "", "" };
        readonly string[] rowGem = { "off", "off", "off", "off" };
        string info = "";
        double progress = -1;                         // 0..1 while downloading
        int step = -1;                                // -1 none, else the install step
        /// <summary>
        /// since times the UI animations and the once-a-second game check; clock, below, is a
        /// separate timer that only Speed uses.
        /// </summary>
        readonly Stopwatch since = Stopwatch.StartNew();
        bool gameOpen;
        /// <summary>
        /// The hit code under the mouse, as HitTest returns it, such as close, button, tool_1 or
        /// prev2; painting lights whatever matches it.
        /// </summary>
        string hot;
        /// <summary>
        /// A null primaryText hides the main button and stops HitTest from returning button; the
        /// worker-side Button helper sets both fields together.
        /// </summary>
        string primaryText;
        Action primaryAction;
        bool choosing;                                // the install folder is being chosen
        GameSettings settings;
        string root;
        /// <summary>
        /// Read from worker threads without a lock, hence volatile.
        /// </summary>
        volatile bool closing;
        Question ask;                                 // a yes/no, drawn on top of whatever is showing
        /// <summary>
        /// Starts far in the past so the first frame checks for a running client at once.
        /// </summary>
        double gameOpenAt = -9;
        System.Windows.Media.Imaging.WriteableBitmap overlayBits;   // written in place each redraw
        long pulled;                                  // every byte downloaded, all across this run
        /// <summary>
        /// Pairs of (seconds on clock, value of pulled), kept for the last three seconds.
        /// </summary>
        readonly Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
        /// <summary>
        /// Returns MB/s over a sliding window of about three seconds: it records the current total,
        /// drops samples older than three seconds and divides the bytes since the oldest kept one
        /// by the time between. At t = 10 s with 50 MiB pulled and an oldest sample of 20 MiB at t
        /// = 7.1 s, that is 30 / 2.9, about 10.3. A window under 0.2 s returns 0. The just-added
        /// sample always survives the trim, so Peek never meets an empty queue.
        /// </summary>
        double Speed()
        {
            // Download parts on several threads report at once, so the queue is locked.
            lock (samples)
            {
                double t = clock.Elapsed.TotalSeconds; long now = Interlocked.Read(ref pulled);
                samples.Enqueue(new KeyValuePair<double, long>(t, now));
                while (t - samples.Peek().Key > 3) samples.Dequeue();
                var old = samples.Peek();
                return t - old.Key > 0.2 ? (now - old.Value) / (t - old.Key) / 1048576 : 0;
            }
        }
        /// <summary>
        /// True while an Install worker runs; Frame keeps the bar busy through that time even with
        /// no progress known.
        /// </summary>
        volatile bool installing;
        readonly bool uninstallOnly;
        readonly Stage stage = new Stage();           // the game's own board and brushes
        readonly System.Windows.Forms.Integration.ElementHost host
            = new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill };
        /// <summary>
        /// Hit testing is off on every drawn image so presses fall through to stage.Root, where
        /// HitTest decides from coordinates alone.
        /// </summary>
        readonly System.Windows.Controls.Image overlay = new System.Windows.Controls.Image
            {
                IsHitTestVisible = false, Width = W, Height = H,
            };
        /// <summary>
        /// Its TranslateTransform is what StatusTransition moves to slide new status text up by 6
        /// units.
        /// </summary>
        readonly System.Windows.Controls.Image statusImg = new System.Windows.Controls.Image { IsHitTestVisible = false, RenderTransform = new System.Windows.Media.TranslateTransform() };
        readonly System.Windows.Controls.Image readyGlow = new System.Windows.Controls.Image { IsHitTestVisible = false, Opacity = 0 };
        readonly System.Windows.Controls.TextBox folder = new System.Windows.Controls.TextBox();

        // ------------------------------------------------------------------
        // One frame. Only the still overlay - board paint, text and icons -
        // is re-rasterised from a System.Drawing buffer.
        // ------------------------------------------------------------------
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Set only when the environment variable equals 1; then Frame appends frame statistics to
        /// a text file in Temp every five seconds.
        /// </summary>
        readonly Stopwatch perf = Environment.GetEnvironmentVariable("RALTEFEN_PERF") == "1" ? Stopwatch.StartNew() : null;
        string[] steps;
        /// <summary>
        /// dirty starts true so the first frame paints; redraws counts repaints for the perf log.
        /// </summary>
        double lastFrame; int perfFrames, redraws; bool paintFailed, dirty = true;

        /// <summary>
        /// Left empty, so nothing is painted through the Forms side; every visible pixel comes from
        /// the WPF layers.
        /// </summary>
        protected override void PaintStill(Graphics g) { }

        /// <summary>
        /// Per-frame driver: checks for a running client once a second, writes perf stats if
        /// enabled, advances the bar, glow and status fades, and only then, if something marked the
        /// state dirty, repaints the whole overlay into a bitmap the size of the client area.
        /// </summary>
        void Frame(object sender, EventArgs e)
        {
            if (closing) return;
            double now = since.Elapsed.TotalSeconds;
            // GameRunning walks the process list, so it runs at most once a second; a change in
            // its answer greys or re-enables the setting rows.
            if (now - gameOpenAt > 1) { gameOpenAt = now; bool open = GameOpen; if (open != gameOpen) { gameOpen = open; dirty = true; } }
            if (perf != null && perf.Elapsed.TotalSeconds >= 5)
            {
                // Tier >> 16 takes the rendering tier from the high word of RenderCapability.Tier;
                // the frame and work counters are reset after each write so every line covers one
                // five-second span.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "pririrex_perf.txt"),
                    string.Format("{0} frames in 5 s, render tier {1}, {2:F2} ms of animation a frame, {3} overlay redraws\n",
                        stage.Frames - perfFrames, System.Windows.Media.RenderCapability.Tier >> 16, stage.WorkMs / Math.Max(1, stage.Frames - perfFrames), redraws));
                perfFrames = stage.Frames; stage.WorkMs = 0; redraws = 0; perf.Restart();
            }
            // dt is capped at 0.1 s so a long stall, or the first frame, does not make the eased
            // values jump.
            double dt = Math.Min(0.1, now - lastFrame); lastFrame = now;
            // The bar runs its idle animation when nothing measurable is happening: no percentage,
            // no chooser, no question, no red status, and either an install under way or a known
            // install with the main button hidden.
            bar.SetBusy(progress < 0 && !choosing && ask == null && statusColor != Config.Red
                && (installing || (primaryText == null && root != null)));
            // -1 sends the bar to its empty state while a folder is being chosen or a question is
            // up.
            bar.Set(choosing || ask != null ? -1 : progress);   // the yes/no is not an install
            bar.Tick(now, dt);
            bool ready = primaryText == "Pornește jocul" && ask == null;
            // Opacity moves toward its target by dt * 6 of the gap each frame, about 10% at 60
            // frames a second; the target pulses between 0.14 and 0.46 only while the main button
            // offers to start the game.
            readyGlow.Opacity += ((ready ? 0.3 + 0.16 * Math.Sin(now * 2.2) : 0) - readyGlow.Opacity) * Math.Min(1, dt * 6);
            StatusTransition(now);
            // A question still slides in: keep the overlay redrawn across that short window.
            if (ask != null && now - ask.At < 0.35) dirty = true;
            // Nothing else is drawn on a clean frame, which keeps idle frames to the animation
            // work above.
            if (!dirty) return;
            dirty = false; redraws++;

            // The bitmap is made at device pixels and the Graphics scaled by dpi, so PaintOverlay
            // draws in layout units while text stays sharp: at dpi 1.5 that is 1920 by 1200
            // pixels.
            int pw = (int)Math.Round(W * dpi), ph = (int)Math.Round(H * dpi);
            using (var bmp = new Bitmap(pw, ph, PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.ScaleTransform(dpi, dpi);
                    try { PaintOverlay(g); }
                    // A failed paint is logged once.
                    catch (Exception ex) { if (!paintFailed) { paintFailed = true; Plain(ex); } }
                }
                // Made once and rewritten in place; declaring 96 * dpi as its DPI makes WPF show
                // the device-sized bitmap at exactly 1280 by 800 units.
                overlayBits = overlayBits ?? new System.Windows.Media.Imaging.WriteableBitmap(pw, ph, 96 * dpi, 96 * dpi, System.Windows.Media.PixelFormats.Pbgra32, null);
                // Format32bppPArgb and Pbgra32 share the same premultiplied byte layout, so the
                // locked rows are copied across unchanged.
                var raw = bmp.LockBits(new Rectangle(0, 0, pw, ph), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                overlayBits.WritePixels(new System.Windows.Int32Rect(0, 0, pw, ph), raw.Scan0, raw.Stride * ph, raw.Stride);
                bmp.UnlockBits(raw);
                overlay.Source = overlayBits;
            }
        }

        /// <summary>
        /// Draws one piece of text with a one-unit dark shadow under it, aligned in r; without wrap
        /// it stays on one line and is cut at a word with an ellipsis, with wrap it shows only
        /// whole lines. Null or empty text draws nothing.
        /// </summary>
        public static void Say(Graphics g, string text, System.Drawing.Font f, RectangleF r,
            Color c, StringAlignment across = StringAlignment.Center, StringAlignment down = StringAlignment.Near, bool wrap = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (var fmt = new StringFormat { Alignment = across, LineAlignment = down, Trimming = StringTrimming.EllipsisWord, FormatFlags = wrap ? StringFormatFlags.LineLimit : StringFormatFlags.NoWrap })
            using (Brush back = new SolidBrush(Color.FromArgb(230, 8, 5, 3)), ink = new SolidBrush(c))
            { var shadow = r; shadow.Offset(1, 1); g.DrawString(text, f, back, shadow, fmt); g.DrawString(text, f, ink, r, fmt); }
        }

        // ------------------------------------------------------------------
        // Painting.
        // ------------------------------------------------------------------
        class Question
        {
            /// <summary>
            /// Text of the question; a null NoText gives a question with a single button.
            /// </summary>
            public string Title, Message, YesText, NoText;
            /// <summary>
            /// Layout rectangles made by ShowAsk: the whole board, the inner face that holds title,
            /// message and buttons, the two buttons, and the close cross.
            /// </summary>
            public Rectangle Board, Face, Yes, No, Close;
            /// <summary>
            /// Called on the UI thread by OnPress, with true for the yes button and false for the
            /// no button or the cross.
            /// </summary>
            public Action<bool> Then;
            /// <summary>
            /// Seconds on since when it appeared; DrawAsk and Frame time the slide-in from it.
            /// </summary>
            public double At;
            public System.Windows.Visibility FolderWas;   // the folder box is hidden while this is up
        }

        /// <summary>
        /// Paints everything that is not animated, in layout units: corner buttons, the card's
        /// heading, the folder chooser or progress line, the main button, tools, the settings
        /// board, the server or step rows, and any question on top. Each element reads hot for its
        /// hover look, so the hit codes here must match those HitTest returns.
        /// </summary>
        void PaintOverlay(Graphics g)
        {
            Kit.Quality(g); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            StringAlignment center = StringAlignment.Center;

            Corner(g, music, "music"); Corner(g, minimize, "min"); Corner(g, close, "close");

            // The heading changes once Start has set steps, which happens only on the
            // fresh-install path.
            Say(g, steps != null ? "I N S T A L A R E" : "A U T O P A T C H E R", Kit.Small,
                new RectangleF(card.X, card.Y + 44, card.Width, 16), Config.Dim);
            if (choosing)
            {
                // The well's row image is drawn under where the WPF text box sits; the path text
                // itself belongs to the box.
                Kit.Slice3(g, Kit.Img("row"), well, 50);
                // Free space is recomputed from the typed path on every repaint, so a mistyped
                // drive shows the invalid-path line at once.
                Say(g, FreeSpace(folder.Text), Kit.Small, new RectangleF(well.X + 4, change.Y, well.Width - 96, change.Height), Config.Dim, StringAlignment.Near, center);
                Say(g, "Schimbă...", Kit.Body, change, hot == "change" ? Color.White : Config.Gold, StringAlignment.Far, center);
            }
            else if (progress >= 0)
                Say(g, info, Kit.Small, new RectangleF(card.X + 16, well.Y + 44, card.Width - 32, 18), Config.Dim);
            if (primaryText != null)
            {
                // The btn_1 image marks hover and btn_0 the plain state; AskButton uses the same
                // pair.
                Kit.Slice3(g, Kit.Img(hot == "button" ? "btn_1" : "btn_0"), button, 90);
                Say(g, primaryText, Kit.Button, button, hot == "button" ? Color.White : Config.Beige, StringAlignment.Center, center);
            }
            if (choosing)
                Say(g, "Se instalează jocul în folderul de mai sus, apoi se descarcă.", Kit.Small,
                    new RectangleF(card.X + 30, card.Y + 310, card.Width - 60, 46), Config.Dim, StringAlignment.Center, StringAlignment.Near, true);
            // Tools appear only for a known install, outside the install steps and while the main
            // button is shown, so they are hidden whenever a worker is busy with the button
            // cleared.
            if (ToolsShown)
                for (int i = 0; i < tools.Length; i++)
                {
                    Carve(g, ToolNames[i], tools[i], hot == "tool_" + i);
                    if (i + 1 < tools.Length)
                    {
                        // A small gold diamond marks the midpoint between neighbouring tools,
                        // centred one unit below their middle.
                        float x = (tools[i].Right + tools[i + 1].X) / 2f, y = tools[i].Y + tools[i].Height / 2f + 1;
                        using (Brush dot = new SolidBrush(Color.FromArgb(200, Config.Gold)))
                            g.FillPolygon(dot, new[] { new PointF(x, y - 3.5f), new PointF(x + 3.5f, y), new PointF(x, y + 3.5f), new PointF(x - 3.5f, y) });
                    }
                }

            // The game's settings, on the left board.
            Say(g, "Setări joc", Kit.Title, new RectangleF(left.X, left.Y + 48, left.Width, 32), Config.Gold);
            // With no settings loaded, as before an install, only a hint is shown.
            if (settings == null)
                Say(g, "Le poți schimba după instalare.", Kit.Body, new RectangleF(left.X + 24, left.Y + 110, left.Width - 48, 60),
                    Config.Dim, StringAlignment.Center, StringAlignment.Near, true);
            else
            {
                // Only as many rows as both the layout and the option list allow are drawn.
                for (int i = 0; i < rows.Length && i < settings.Options.Count; i++)
                {
                    var option = settings.Options[i];
                    Rectangle r = rows[i];
                    Kit.Slice3(g, Kit.Img("row"), r, 50);
                    Say(g, option.Name, Kit.Small, new RectangleF(r.X + 10, r.Y, 74, r.Height), Config.Dim, StringAlignment.Near, center);
                    // The value is lit when hot is a five-character code ending in this row's
                    // digit, as prev2 or next2 is for row 2.
                    bool lit = hot != null && hot.Length == 5 && hot[4] - '0' == i;
                    // While the client is running every value and arrow is dimmed, matching
                    // HitTest, which then gives the rows no hit codes.
                    Color ink = gameOpen ? Config.Dim : lit ? Color.White : Config.Beige;
                    var value = new RectangleF(r.X + 82, r.Y, r.Width - 90, r.Height);
                    // Values longer than eight characters use the small font so they fit between
                    // the arrows.
                    Say(g, option.Text, option.Text.Length > 8 ? Kit.Small : Kit.Body, RectangleF.Inflate(value, -12, 0), ink, StringAlignment.Center, center);
                    // The left arrow sits 4 units inside the value area and points left (way -1);
                    // the right arrow mirrors it.
                    Chevron(g, value.X + 4, value.Y + value.Height / 2, -1, gameOpen ? Config.Dim : hot == "prev" + i ? Color.White : Config.Gold);
                    Chevron(g, value.Right - 4, value.Y + value.Height / 2, 1, gameOpen ? Config.Dim : hot == "next" + i ? Color.White : Config.Gold);
                }
                if (gameOpen)
                    Say(g, "închide jocul ca să le schimbi", Kit.Small, new RectangleF(left.X + 16, left.Y + 76, left.Width - 32, 14), Config.Red);
            }

            // The server rows, or the install steps, on the right board.
            Say(g, steps != null ? "Pași" : "Server RALTEFEN", Kit.Title, new RectangleF(right.X, right.Y + 48, right.Width, 32), Config.Gold);
            // n is three for the install steps and four for the server rows; while steps is set,
            // each row's value and gem come from step instead of rowValue and rowGem.
            for (int i = 0, n = steps != null ? steps.Length : rowLabel.Length; i < n; i++)
            {
                var r = new Rectangle(right.X + 16, right.Y + 88 + 40 * i, right.Width - 32, 32);
                string label = rowLabel[i], value = rowValue[i], gem = rowGem[i];
                if (steps != null)
                {
                    label = steps[i];
                    bool stopped = i == step && statusColor == Config.Red;
                    // Rows before the current step are done (green), the current one is yellow, or
                    // red once a red status stops it, and the rest are off: with step 1 that reads
                    // green, yellow, off. Step 3, set after downloads, marks all three done.
                    gem = i < step ? "green" : stopped ? "red" : i == step ? "yellow" : "off";
                    value = i < step ? "gata" : stopped ? "oprit" : i == step ? "acum" : "";
                }
                Kit.Slice3(g, Kit.Img("row"), r, 50);
                g.DrawImage(Kit.Img("gem_" + gem), new Rectangle(r.X + 9, r.Y + 9, 14, 14));
                float valueWidth = string.IsNullOrEmpty(value) ? 0 : g.MeasureString(value, Kit.Small).Width;
                // The label is cut short if needed so label and value both fit: 30 units go to the
                // gem, 8 to the right edge and 6 between label and value.
                float labelWidth = Math.Min(g.MeasureString(label, Kit.Body).Width, r.Width - 30 - 8 - 6 - valueWidth);
                float vx = r.X + 30 + labelWidth + 6;
                Say(g, label, Kit.Body, new RectangleF(r.X + 30, r.Y, labelWidth + 4, r.Height), Config.Beige, StringAlignment.Near, center);
                Say(g, value, Kit.Small, new RectangleF(vx, r.Y, r.Right - 8 - vx, r.Height), Config.Dim, StringAlignment.Far, center);
            }

            // The question is painted last, so it covers everything else.
            if (ask != null) DrawAsk(g);
        }

        void DrawAsk(Graphics g)
        {
            Question q = ask;
            // The question takes 0.28 s to arrive with a cubic ease-out: at 0.14 s, a is 0.5 and
            // eased is 0.875, so the shade is at alpha 131 and the board sits 3.25 units below its
            // place.
            double a = Math.Min(1, (since.Elapsed.TotalSeconds - q.At) / 0.28), eased = 1 - Math.Pow(1 - a, 3);
            using (var shade = new SolidBrush(Color.FromArgb((int)(150 * eased), 4, 2, 1))) g.FillRectangle(shade, 0, 0, W, H);
            // The slide offset is saved and restored so it moves the board only and nothing drawn
            // after it.
            var s = g.Save();
            g.TranslateTransform(0, (float)((1 - eased) * 26));
            g.DrawImage(Kit.Img("board"), q.Board);
            Kit.Draw(g, "divider", q.Face.X + 24, q.Face.Y + 50, q.Face.Width - 48);
            g.DrawImage(Kit.Img("x"), hot == "ask_close" ? Rectangle.Inflate(q.Close, 2, 2) : q.Close);
            Say(g, q.Title, Kit.Title, new RectangleF(q.Face.X, q.Face.Y + 12, q.Face.Width, 34), Config.Gold, StringAlignment.Center, StringAlignment.Center);
            Say(g, q.Message, Kit.Body, new RectangleF(q.Face.X + 18, q.Face.Y + 72, q.Face.Width - 36, q.Face.Height - 144),
                Config.Beige, StringAlignment.Center, StringAlignment.Center, true);
            AskButton(g, q.Yes, q.YesText, hot == "ask_yes");
            if (q.NoText != null) AskButton(g, q.No, q.NoText, hot == "ask_no");
            g.Restore(s);
        }

        /// <summary>
        /// One question button, with its text centred both ways in r.
        /// </summary>
        static void AskButton(Graphics g, Rectangle r, string text, bool over)
        {
            Kit.Slice3(g, Kit.Img(over ? "btn_1" : "btn_0"), r, 90);
            Say(g, text, Kit.Button, r, over ? Color.White : Config.Beige, StringAlignment.Center, StringAlignment.Center);
        }

        /// <summary>
        /// Animates the status lines in statusImg. A change of text or colour fades the old lines
        /// out in 0.12 s, redraws, then fades in over 0.22 s while sliding up 6 units. A change
        /// that only alters digits in the status line, with the same colour, is redrawn at once
        /// with no fade.
        /// </summary>
        void StatusTransition(double now)
        {
            string key = status + "\n" + detail + "\n" + statusColor.ToArgb();
            var move = (System.Windows.Media.TranslateTransform)statusImg.RenderTransform;
            if (statusShown == null) { DrawStatus(key); statusAt = now - 1; }   // the first line fades in like the rest
            // During fade-out nothing else runs; the key is read fresh when the fade ends, so
            // several changes inside that time collapse into the last one.
            if (statusOut)
            {
                double a = Math.Min(1, (now - statusAt) / 0.12);
                statusImg.Opacity = 1 - a;
                if (a >= 1) { DrawStatus(key); statusOut = false; statusAt = now; }
                return;
            }
            // Digits become # on both sides: Descarc (3 din 10) and Descarc (4 din 10) both read
            // Descarc (# din #), so a file count ticking up does not blink. The old first line is
            // cut from the stored key at its first newline, and the colour must match through the
            // key's final part.
            if (key != statusShown)
            {
                // A same-shape refresh (only the numbers changed) settles in place.
                if (System.Text.RegularExpressions.Regex.Replace(statusShown.Substring(0, statusShown.IndexOf('\n')), @"\d+", "#") ==
                    System.Text.RegularExpressions.Regex.Replace(status, @"\d+", "#") && statusShown.EndsWith("\n" + statusColor.ToArgb())) DrawStatus(key);
                else { statusOut = true; statusAt = now; return; }
            }
            // Quadratic ease-out: halfway, at 0.11 s, opacity is 0.75 and the lines sit 1.5 units
            // low. An in-place redraw leaves statusAt alone, so a finished fade stays finished.
            double e = Math.Min(1, (now - statusAt) / 0.22), eased = 1 - (1 - e) * (1 - e);
            statusImg.Opacity = eased;
            move.Y = 6 * (1 - eased);
        }

        // The two status lines, drawn into their own image.
        void DrawStatus(string key)
        {
            // The key is recorded as shown; later frames compare against it.
            statusShown = key;
            // The image is the status box at device pixels, for the same sharpness as the overlay.
            int px = (int)Math.Round(statusBox.Width * dpi), py = (int)Math.Round(statusBox.Height * dpi);
            using (var bmp = new Bitmap(px, py, PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Kit.Quality(g); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    // After scaling, the translate lets the text be placed in card coordinates
                    // while the bitmap covers only the status box.
                    g.ScaleTransform(dpi, dpi); g.TranslateTransform(-statusBox.X, -statusBox.Y);
                    int bx = card.X, bw = card.Width;
                    Say(g, status, Kit.Title, new RectangleF(bx + 20, card.Y + 66, bw - 40, 32), statusColor);
                    Say(g, detail, Kit.Body, new RectangleF(bx + 30, card.Y + 98, bw - 60, 48), Config.Beige, StringAlignment.Center, StringAlignment.Near, true);
                }
                var raw = bmp.LockBits(new Rectangle(0, 0, px, py), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                // The pixels go into a new BitmapSource before the GDI+ bitmap is unlocked; Freeze
                // then makes that source read-only.
                var src = System.Windows.Media.Imaging.BitmapSource.Create(px, py, 96 * dpi, 96 * dpi, System.Windows.Media.PixelFormats.Pbgra32, null, raw.Scan0, raw.Stride * py, raw.Stride);
                bmp.UnlockBits(raw);
                src.Freeze();
                statusImg.Source = src;
            }
        }

        // Carved gold text, lit while hovered.
        static void Carve(Graphics g, string text, RectangleF r, bool lit)
        {
            // Engraves text in three passes: a pale light edge offset down and right, a dark edge
            // offset up and left, then the face in gold or, when lit, a paler gold. NoClip lets
            // glyphs run past r, which is why the tool widths get slack.
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip, Trimming = StringTrimming.None })
            using (Brush back = new SolidBrush(Color.FromArgb(235, 14, 7, 2)),
                  seat = new SolidBrush(Color.FromArgb(lit ? 150 : 110, 255, 214, 150)),
                  ink = new SolidBrush(lit ? Color.FromArgb(255, 236, 190) : Config.Gold))
            { g.DrawString(text, Kit.Small, seat, new RectangleF(r.X + .6f, r.Y + .8f, r.Width, r.Height), fmt);
              g.DrawString(text, Kit.Small, back, new RectangleF(r.X - .6f, r.Y - .8f, r.Width, r.Height), fmt);
              g.DrawString(text, Kit.Small, ink, r, fmt); }
        }

        /// <summary>
        /// Draws a small filled triangle with its tip at (x, y): way 1 puts the base 5 units to the
        /// left so it points right, way -1 puts it to the right so it points left; the base is 9
        /// units tall.
        /// </summary>
        static void Chevron(Graphics g, float x, float y, int way, Color c)
        {
            using (Brush b = new SolidBrush(c))
                g.FillPolygon(b, new[] { new PointF(x, y), new PointF(x - way * 5, y - 4.5f), new PointF(x - way * 5, y + 4.5f) });
        }

        /// <summary>
        /// Draws one round corner button: a darker disc and brighter rim while hovered, then a
        /// cross for close, a bar for min, or otherwise a note, struck through in red while music
        /// is off.
        /// </summary>
        void Corner(Graphics g, Rectangle r, string what)
        {
            bool over = hot == what;
            using (Brush back = new SolidBrush(Color.FromArgb(over ? 220 : 160, 12, 8, 5))) g.FillEllipse(back, r);
            using (Pen rim = new Pen(Color.FromArgb(over ? 255 : 170, Config.Gold), 1.2f)) g.DrawEllipse(rim, r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1);
            var c = over ? Color.White : Config.Gold;
            if (what == "close") { g.DrawImage(Kit.Img("x"), Rectangle.Inflate(r, -4, -4)); return; }
            if (what == "min") using (Pen pen = new Pen(c, 2.5f)) g.DrawLine(pen, r.X + 8, r.Y + r.Height / 2 + 2, r.Right - 8, r.Y + r.Height / 2 + 2);
            else
            {
                Say(g, "♪", Kit.Title, r, Music.On ? c : Config.Dim, StringAlignment.Center, StringAlignment.Center);
                if (!Music.On) using (Pen pen = new Pen(Config.Red, 2)) g.DrawLine(pen, r.X + 6, r.Bottom - 6, r.Right - 6, r.Y + 6);
            }
        }

        /// <summary>
        /// Reports free space on the drive holding path in GB to one decimal, with the drive name
        /// stripped of its backslash; any path that cannot be resolved to a drive gives the
        /// invalid-path text instead.
        /// </summary>
        static string FreeSpace(string path)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                return string.Format("Liber pe {0}  {1:N1} GB", drive.Name.TrimEnd('\\'), drive.AvailableFreeSpace / 1073741824.0);
            }
            catch (Exception) { return "Calea nu e validă."; }
        }

        /// <summary>
        /// Opens the system folder picker at the typed folder, or at its parent when it does not
        /// exist yet, and writes the choice back into the box, which marks the overlay dirty
        /// through TextChanged.
        /// </summary>
        void PickFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Alege unde instalăm RALTEFEN (se face un folder RALTEFEN2 în el dacă nu e gol)", ShowNewFolderButton = true })
            {
                // Path checks can throw on malformed text; the picker then just opens at its
                // default.
                try { dialog.SelectedPath = Directory.Exists(folder.Text) ? folder.Text : Path.GetDirectoryName(folder.Text); }
                catch (Exception) { }
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string picked = dialog.SelectedPath;
                // This is the same RALTEFEN2 subfolder rule the install applies.
                folder.Text = Directory.EnumerateFileSystemEntries(picked).Any() &&
                              !File.Exists(Path.Combine(picked, ".raltefen_install")) && !File.Exists(Path.Combine(picked, "metin2client.exe"))
                    ? Path.Combine(picked, "RALTEFEN2") : picked;
            }
        }

        // ------------------------------------------------------------------
        // Nothing touches the client under a running game.
        // ------------------------------------------------------------------
        bool GameOpen { get { return GameRunning(root); } }
        /// <summary>
        /// The tool row needs a known install, no install steps on screen and a visible main
        /// button; the same test gates painting and hit testing.
        /// </summary>
        bool ToolsShown { get { return root != null && steps == null && primaryText != null; } }

        // ------------------------------------------------------------------
        // Mouse. While a question is up, nothing behind it answers.
        // ------------------------------------------------------------------
        static Point Pt(System.Windows.Point p) { return new Point((int)p.X, (int)p.Y); }

        /// <summary>
        /// Tracks the hovered element; the overlay is only marked dirty when the hit code changes,
        /// so moving inside one element costs nothing. Leaving the root passes null and clears it.
        /// </summary>
        void Hover(Point? p)
        {
            string h = p.HasValue ? HitTest(p.Value) : null;
            if (h == hot) return;
            hot = h; dirty = true;
            stage.Root.Cursor = h != null ? System.Windows.Input.Cursors.Hand : null;
        }

        /// <summary>
        /// Turns a layout point into a hit code, testing in priority order: question, corner
        /// buttons, main button, change link, tools, then setting rows. While a question is up only
        /// its own parts answer.
        /// </summary>
        string HitTest(Point p)
        {
            if (ask != null)
            {
                if (ask.Yes.Contains(p)) return "ask_yes";
                if (ask.No.Contains(p)) return "ask_no";
                if (ask.Close.Contains(p)) return "ask_close";
                // A press inside the board but off its buttons returns null, so it drags the
                // window like empty space; anywhere outside the board is blocked.
                return ask.Board.Contains(p) ? null : "ask_block";
            }
            if (close.Contains(p)) return "close";
            if (minimize.Contains(p)) return "min";
            if (music.Contains(p)) return "music";
            if (primaryText != null && button.Contains(p)) return "button";
            if (choosing && change.Contains(p)) return "change";
            if (ToolsShown) for (int i = 0; i < tools.Length; i++) if (tools[i].Contains(p)) return "tool_" + i;
            // Each row splits at 40% of its width: the left part steps the option back, the rest
            // steps it forward. A running client leaves the rows without hit codes.
            if (settings != null && !gameOpen)
                for (int i = 0; i < rows.Length && i < settings.Options.Count; i++)
                    if (rows[i].Contains(p)) return (p.X < rows[i].X + rows[i].Width * 0.4 ? "prev" : "next") + i;
            return null;
        }

        /// <summary>
        /// Acts on a press and returns whether it was taken; false lets the caller drag the window.
        /// Every handled press marks the overlay dirty.
        /// </summary>
        protected override bool OnPress(Point p)
        {
            string h = HitTest(p);
            if (h == null) return false;
            dirty = true;
            if (h.StartsWith("ask_"))
            {
                // ask_block swallows the press so nothing behind the question reacts.
                if (h == "ask_block") return true;
                // The question is cleared and the folder box restored before Then runs, so Then
                // may open another question in its place.
                var q = ask; ask = null;
                folder.Visibility = q.FolderWas;
                q.Then(h == "ask_yes");
                return true;
            }
            // Corner buttons act at once. The first tool deletes the hash cache before rerunning
            // the update on a worker, so every file is read and hashed again; the second opens the
            // install folder through the shell.
            if (h == "close") Close();
            else if (h == "min") WindowState = FormWindowState.Minimized;
            else if (h == "music")
            {
                Music.On = !Music.On;
                if (Music.On) Music.Play(); else Music.Stop();
            }
            else if (h == "button") { if (primaryAction != null) primaryAction(); }
            else if (h == "change") PickFolder();
            else if (h == "tool_0") { TryDelete(CachePath); Task.Run(delegate { Guard(RunUpdate); }); }
            else if (h == "tool_1") TryStart(root);
            else if (h == "tool_2") AskUninstall();
            else if (h.StartsWith("prev") || h.StartsWith("next"))
            {
                // The option index is the fifth character of codes like prev2; a failed save shows
                // in red without stopping anything else.
                try { settings.Step(settings.Options[h[4] - '0'], h.StartsWith("prev") ? -1 : 1); }
                catch (Exception x) { status = "Setarea nu s-a salvat"; detail = Plain(x); statusColor = Config.Red; }
            }
            return true;
        }

        // ------------------------------------------------------------------
        // State. Worker threads change it through the form's BeginInvoke.
        // ------------------------------------------------------------------
        void ShowAsk(string title, string message, string yes, string no, Action<bool> then)
        {
            // Builds a question and shows it at once. The board is centred and nudged 6 units up,
            // its face inset 66 by 82. Buttons fit the longer label plus 64 units, at least 150,
            // capped so they fit: with two buttons on the 388-wide face the cap is 177 and the
            // pair starts 10 units in. Runs on the UI thread, since it measures text and changes
            // the folder box.
            var board = new Rectangle((W - BoardSize.Width) / 2, (H - BoardSize.Height) / 2 - 6, BoardSize.Width, BoardSize.Height);
            var face = new Rectangle(board.X + 66, board.Y + 82, 388, 372);
            int bw, bx, y;
            using (var g = CreateGraphics())
            { float d = g.DpiX / 96f; bw = Math.Max(150, (int)(Math.Max(g.MeasureString(yes, Kit.Button).Width, no == null ? 0 : g.MeasureString(no, Kit.Button).Width) / d) + 64); }
            bw = Math.Min(bw, no != null ? (face.Width - 34) / 2 : face.Width - 40);
            bx = face.X + (face.Width - bw - (no != null ? 14 + bw : 0)) / 2;
            y = face.Bottom - 58;
            ask = new Question
            {
                Title = title, Message = message, YesText = yes, NoText = no, Board = board, Face = face,
                Then = then, Yes = new Rectangle(bx, y, bw, 42),
                No = no != null ? new Rectangle(bx + bw + 14, y, bw, 42) : Rectangle.Empty,
                Close = new Rectangle(board.Right - 44, board.Y + 18, 24, 24),
                At = since.Elapsed.TotalSeconds,
                FolderWas = folder.Visibility
            };
            folder.Visibility = System.Windows.Visibility.Hidden;   // the folder box would sit over the question
            // hot is cleared so a stale hover does not light anything on the new question.
            hot = null; dirty = true;
        }

        /// <summary>
        /// Posts a to the UI thread and marks the overlay dirty after it runs. The post is
        /// asynchronous, so worker calls return at once and their changes apply later, in the order
        /// posted. Once closing begins, posts are dropped.
        /// </summary>
        void Ui(Action a)
        {
            if (closing || IsDisposed) return;
            try { BeginInvoke(new Action(delegate { a(); dirty = true; })); }
            catch (InvalidOperationException) { /* the window closed between the check and the call */ }
        }
        /// <summary>
        /// These helpers are the worker's way to change what the window shows, each one Ui post;
        /// State falls back to gold when no colour is given.
        /// </summary>
        void State(string s, string d = "", Color? c = null) { Ui(delegate { status = s; detail = d; statusColor = c ?? Config.Gold; }); }
        void Bar(double p, string line) { Ui(delegate { progress = p; info = line; }); }
        void Button(string text, Action action) { Ui(delegate { primaryText = text; primaryAction = action; }); }
        void Row(int i, string value, string gem) { Ui(delegate { rowValue[i] = value; rowGem[i] = gem; }); }
        /// <summary>
        /// Settings are read from root on the UI thread; if loading throws, settings stays null and
        /// the board keeps its hint.
        /// </summary>
        void Settings() { Ui(delegate { try { settings = new GameSettings(root); } catch (Exception) { settings = null; } }); }
        /// <summary>
        /// Ignored outside the install flow, since steps is only set there.
        /// </summary>
        void Step(int i) { Ui(delegate { if (steps != null) step = i; }); }

        // Asks and waits for the window's answer; the worker blocks here.
        bool Ask(string title, string message, string yes, string no = null)
        {
            // Shows a question and blocks the calling worker until it is answered, checking every
            // 100 ms whether the window is closing. It must not be called on the UI thread, which
            // is the thread that would have to answer it.
            bool answer = false;
            using (var done = new ManualResetEventSlim())
            {
                Ui(delegate { ShowAsk(title, message, yes, no, delegate(bool a) { answer = a; done.Set(); }); });
                // A window that closes while a worker waits must not strand the thread.
                while (!done.Wait(100)) if (closing) throw new OperationCanceledException();
            }
            return answer;
        }

        // ------------------------------------------------------------------
        // Uninstall.
        // ------------------------------------------------------------------
        void AskUninstall()
        {
            // The removal itself runs on the UI thread through Uninstaller.Remove, which returns
            // null when done, and then the window closes. Any note it returns is shown with a
            // single close button. In uninstall mode every outcome ends by closing the window; in
            // normal mode a No just dismisses the question.
            ShowAsk("Dezinstalează RALTEFEN",
                "Ștergi jocul RALTEFEN de pe acest PC? Folderul jocului, scurtăturile și intrarea din lista de aplicații dispar.",
                "Da, șterge", "Nu", delegate(bool yes)
                {
                    if (!yes) { if (uninstallOnly) Close(); return; }
                    string note = Uninstaller.Remove(root);
                    if (note == null) { Close(); return; }
                    ShowAsk("Dezinstalează RALTEFEN", note, "Închide", null, delegate(bool ok) { if (uninstallOnly) Close(); });
                });
        }

        // The player's words for an exception. The full text goes to a log.
        static string Plain(Exception ex)
        {
            // Appends the full exception with a timestamp to a log in Temp, then picks the
            // player's message by type; PlayerError is checked first, and FileNotFoundException
            // and other IOException subtypes share the disk message.
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "pririrex.log");
                File.AppendAllText(path, DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            }
            catch (Exception) { }

            // Each exception is first appended to pririrex.log in Temp; a failed log write is
            // ignored.
            if (ex is PlayerError) return ex.Message;   // already in the player's words
            // WebException covers failed connections, timeouts and HTTP errors from the requests
            // here, which all go through HttpWebRequest.
            if (ex is WebException) return "Nu ajung la server. Verifică internetul, apoi apasă Reîncearcă.";
            if (ex is UnauthorizedAccessException) return "Nu am voie să scriu în folderul jocului. Pornește patcher-ul din scurtătura RALTEFEN.";
            if (ex is IOException) return "Nu pot scrie un fișier: discul e plin sau fișierul e deschis în alt program.";
            return "A apărut o eroare neașteptată. Apasă Reîncearcă; detalii în pririrex.log din folderul Temp.";
        }

        // ------------------------------------------------------------------
        // Worker.
        // ------------------------------------------------------------------
        void Guard(Action work)
        {
            // Runs a worker step and turns any failure into a red status, an empty bar and a retry
            // button that starts over from Start. A cancellation, raised when the window closes,
            // is dropped quietly since there is nothing left to show it on.
            try { work(); }
            catch (OperationCanceledException) { /* the window closed; nothing to say */ }
            catch (Exception ex)
            {
                State("Ceva n-a mers", Plain(ex), Config.Red);
                Bar(-1, "");
                Button("Reîncearcă", delegate { Task.Run(delegate { Guard(Start); }); });
            }
        }

        /// <summary>
        /// Decides the path for this run. The patcher's own folder wins if it holds an install,
        /// then the registered install location. With one found, the install's copy of the patcher
        /// is brought up to this version, the uninstall entry refreshed, and the update runs. With
        /// none, the window turns into the folder chooser and waits for the Install button.
        /// </summary>
        void Start()
        {
            Button(null, null);
            Bar(-1, "");
            string here = Path.GetDirectoryName(exePath);
            // Installed counts either the client exe or the marker file as an install.
            string dir = Installed(here) ? here : Registered();
            if (dir != null)
            {
                root = dir;
                // This copy replaces an older one in the install folder.
                string adopt = Path.Combine(dir, "AutoPatcher.exe");
                if (!string.Equals(Path.GetFullPath(adopt), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase))
                {
                    Version v;
                    // The install's copy is replaced when it is missing, has no readable file
                    // version, or is older than this one; a failure to overwrite is ignored and
                    // leaves the old copy in place.
                    if (!File.Exists(adopt) ||
                        !(Version.TryParse(FileVersionInfo.GetVersionInfo(adopt).FileVersion ?? "", out v) && v >= Config.Mine))
                    {
                        try { File.Copy(exePath, adopt, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
                // A copy from another folder must not take over the registered install's entry.
                if (Registered() == null ||
                    string.Equals(Path.GetFullPath(Registered()), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                    RegisterUninstall(dir, adopt);
                // Removes the previous exe that a self-update in RunUpdate left renamed, now that
                // the new one is running.
                TryDelete(exePath + ".old");
                Settings();

                // A failed connection has already offered a retry through Refused, so the worker
                // just ends.
                if (!Connect()) return;
                RunUpdate();
                return;
            }

            // The chooser is set up on the UI thread: three steps with the first current, the
            // default folder typed in and the box shown.
            Ui(delegate
            {
                steps = new[] { "Folderul", "Conectarea", "Descărcarea" };
                step = 0; choosing = true;
                folder.Text = Config.DefaultDir;
                folder.Visibility = System.Windows.Visibility.Visible;
            });
            State("Unde instalăm RALTEFEN?", "Lasă folderul de mai jos sau alege altul.");
            // This action runs on the UI thread when the button is pressed; it only validates and
            // then moves the install to a worker.
            Button("Instalează", delegate
            {
                string typed = folder.Text.Trim();
                // ValidDir rejects relative paths, bare drive roots and drives that are not ready.
                if (!ValidDir(typed)) { State("Unde instalăm RALTEFEN?", "Calea nu e bună: alege un folder de pe un disc al tău.", Config.Red); return; }
                string final = Path.GetFullPath(typed);
                // A non-empty folder that is not already an install gets a RALTEFEN2 subfolder.
                // Install applies the same rule again to the text it is given.
                if (Directory.Exists(final) && Directory.EnumerateFileSystemEntries(final).Any() &&
                    !File.Exists(Path.Combine(final, ".raltefen_install")) && !File.Exists(Path.Combine(final, "metin2client.exe")))
                    final = Path.Combine(final, "RALTEFEN2");
                // The resolved folder is the one checked, since that is where files would go.
                if (!SafeInstallDir(final))
                {
                    State("Unde instalăm RALTEFEN?", "Acolo nu pot instala (e un folder al Windows-ului sau al tău). Alege alt folder.", Config.Red);
                    return;
                }
                choosing = false;
                folder.Visibility = System.Windows.Visibility.Hidden;
                // installing keeps the bar busy until the worker's finally clears it, whether
                // Install succeeds or fails.
                installing = true;
                Task.Run(delegate { Guard(delegate { try { Install(typed); } finally { installing = false; } }); });
            });
        }

        /// <summary>
        /// Either file marks a folder as an install: the client exe for a copied client, the marker
        /// for one this patcher made.
        /// </summary>
        public static bool Installed(string dir)
        {
            return dir != null && (File.Exists(Path.Combine(dir, "metin2client.exe")) ||
                                   File.Exists(Path.Combine(dir, ".raltefen_install")));
        }

        // The registered install folder, if it is still there.
        static string Registered()
        {
            // Reads InstallLocation from the per-user Uninstall entry that RegisterUninstall
            // writes, and returns it only while it still holds an install. Registry errors count
            // as no install.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RALTEFEN2"))
                {
                    string d = key == null ? null : key.GetValue("InstallLocation") as string;
                    return Installed(d) ? d : null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A usable path is rooted, longer than a bare drive root, so C:\ is refused, and on a
        /// drive that is ready; anything that throws is unusable.
        /// </summary>
        static bool ValidDir(string dir)
        {
            try
            {
                return Path.IsPathRooted(dir) && Path.GetFullPath(dir).Length > 3 &&
                       new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).IsReady;
            }
            catch (Exception) { return false; }
        }

        // System and personal folders are refused, and so is a folder that holds other files.
        public static bool SafeInstallDir(string dir)
        {
            // dir is normalised without a trailing backslash so it compares equal to the special
            // folder paths. Those folders themselves are refused, as is anything inside the
            // Windows folder; a folder below the others is allowed. Last, the folder must not
            // exist yet, be empty, or already be an install.
            try
            {
                dir = Path.GetFullPath(dir).TrimEnd('\\');
                if (!ValidDir(dir)) return false;
                var owned = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                           Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile,
                           Environment.SpecialFolder.Desktop, Environment.SpecialFolder.Personal,
                           Environment.SpecialFolder.CommonApplicationData }
                    .Select(f => Environment.GetFolderPath(f).TrimEnd('\\')).Where(f => f.Length > 0);
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
                if (owned.Any(f => string.Equals(f, dir, StringComparison.OrdinalIgnoreCase))) return false;
                if (windows.Length > 0 && dir.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) return false;
                return !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any() ||
                       File.Exists(Path.Combine(dir, ".raltefen_install")) || File.Exists(Path.Combine(dir, "metin2client.exe"));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Installs into dir, then connects and updates. If this process cannot write dir, the same
        /// exe is started elevated with --setup and waited for; Setup creates the folder and opens
        /// it to the Users group, after which this unelevated process writes everything itself.
        /// Then come the marker file, the patcher copy, shortcuts and the uninstall entry.
        /// </summary>
        void Install(string dir)
        {
            Button(null, null);
            dir = Path.GetFullPath(dir);
            if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any() &&
                !File.Exists(Path.Combine(dir, ".raltefen_install")) && !File.Exists(Path.Combine(dir, "metin2client.exe")))
                dir = Path.Combine(dir, "RALTEFEN2");
            // Step 1 lights the connect step while the folder is still being prepared.
            Step(1);
            if (!Writable(dir))
            {
                State("Instalez...", "Windows te întreabă dacă permiți: apasă Da.");
                Bar(-1, "");
                int code;
                try
                {
                    // The trailing backslash is trimmed because, inside quotes, it would escape
                    // the closing quote when the helper's command line is parsed.
                    var psi = new ProcessStartInfo(exePath, "--setup \"" + dir.TrimEnd('\\') + "\"");
                    psi.UseShellExecute = true; psi.Verb = "runas";
                    // The worker blocks until the helper exits; Setup returns 0 on success, 2 for
                    // a refused folder and 1 for any other failure.
                    using (var p = Process.Start(psi)) { p.WaitForExit(); code = p.ExitCode; }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Win32Exception here means the elevation prompt was declined; the retry runs
                    // Install again with the resolved folder.
                    Refused("Ai apăsat Nu în fereastra Windows. Fără ea nu pot instala.", delegate { Install(dir); });
                    return;
                }
                if (code != 0) throw new PlayerError("Instalarea a eșuat (cod " + code + ").");
            }
            Directory.CreateDirectory(dir);
            root = dir;
            Settings();
            // The marker holds the install time as round-trip text; Installed only checks that it
            // exists.
            File.WriteAllText(Path.Combine(dir, ".raltefen_install"), DateTime.Now.ToString("o"));
            string target = Path.Combine(dir, "AutoPatcher.exe");
            // A run from the install folder itself would otherwise copy the exe onto itself.
            if (!string.Equals(target, exePath, StringComparison.OrdinalIgnoreCase))
                File.Copy(exePath, target, true);
            Shortcuts(target);
            RegisterUninstall(dir, target);

            if (!Connect()) return;
            Step(2);
            RunUpdate();
        }

        /// <summary>
        /// Probes by creating the folder, then writing and deleting an empty file; access and IO
        /// errors mean not writable, anything else propagates.
        /// </summary>
        static bool Writable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write_test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Shows a red stop with the reason and a retry that runs again under Guard on a fresh
        /// worker.
        /// </summary>
        void Refused(string why, Action again)
        {
            State("Nu poți intra în joc încă", why, Config.Red);
            Bar(-1, "");
            Button("Reîncearcă", delegate { Task.Run(delegate { Guard(again); }); });
        }

        /// <summary>
        /// Tries the release server up to three times, two seconds apart, and probes the game
        /// server once for the status row only. Only the release server decides: if all tries fail,
        /// the retry offered is Start, so the whole decision is made again.
        /// </summary>
        bool Connect()
        {
            State("Mă conectez la server...");
            Row(0, "caut...", "yellow");
            bool release = false;
            // The assignment sits inside the loop test so a success ends the loop at once; three
            // failures mean three calls and three sleeps, six seconds in all.
            for (int tries = 0; tries < 3 && !closing && !(release = ReleaseAnswers()); tries++) Thread.Sleep(2000);
            bool game = GameAnswers();
            Row(0, game ? "online" : "oprit", game ? "green" : "red");
            if (release) return true;
            Refused("Nu ajung la serverul de fișiere RALTEFEN: verifică internetul, apoi apasă Reîncearcă.", Start);
            return false;
        }

        /// <summary>
        /// Reports whether a TCP connection to the game server opens within four seconds; a timeout
        /// or any error counts as no.
        /// </summary>
        static bool GameAnswers()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult pending = client.BeginConnect("game.example", 31001, null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(4000)) return false;
                    client.EndConnect(pending);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The update proper. It refuses while the client runs, fetches and checks the signed
        /// release, vets every entry, updates the patcher itself first, then hashes the local files
        /// with cached hashes reused, downloads what differs, removes files dropped from the
        /// release and offers to start the game.
        /// </summary>
        void RunUpdate()
        {
            Button(null, null);
            if (GameRunning(root)) { State("Jocul este deschis", "Închide jocul, apoi apasă Reîncearcă.", Config.Red); Button("Reîncearcă", delegate { Task.Run(delegate { Guard(RunUpdate); }); }); return; }

            var m = SignedManifest();
            // The manifest's version is only shown, in row 1 and the final bar text.
            int version = Convert.ToInt32(m["version"]);

            Row(1, version.ToString(), "green");
            // files maps each release path, with forward slashes, to a pair of size in bytes and
            // SHA-256 hex; the loop below makes sure every entry has exactly that shape.
            var files = ((Dictionary<string, object>)m["files"])
                .ToDictionary(kv => kv.Key, kv => (object[])kv.Value);
            // Every entry is vetted before anything is written.
            foreach (var kv in files)
            {
                // ReleaseNames.Safe decides which paths are allowed; one bad path rejects the
                // whole release.
                if (!ReleaseNames.Safe(kv.Key)) throw new PlayerError("Cale nepermisă în release: " + kv.Key);
                if (kv.Value == null || kv.Value.Length != 2 || Convert.ToInt64(kv.Value[0]) < 0
                    || !System.Text.RegularExpressions.Regex.IsMatch(kv.Value[1] as string ?? "", "^[0-9a-fA-F]{64}$"))
                    throw new PlayerError("Release-ul are o intrare stricată: " + kv.Key);
            }

            // The patcher itself first: a newer one is swapped in and restarted.
            string me = Path.Combine(root, "AutoPatcher.exe");
            // The skip file holds the hash of a patcher build found not to be newer, so that build
            // is not downloaded on every run.
            string skip = Path.Combine(root, ".patcher_skip");
            object[] meta;
            string wanted = files.TryGetValue("AutoPatcher.exe", out meta) ? (string)meta[1] : null;
            // The patcher is updated only when its hash differs from the release's and that hash
            // is not the skipped one.
            if (wanted != null && File.Exists(me)
                && !string.Equals(Sha256(me, null), wanted, StringComparison.OrdinalIgnoreCase)
                && (!File.Exists(skip) || !string.Equals(File.ReadAllText(skip).Trim(), wanted, StringComparison.OrdinalIgnoreCase)))
            {
                string fresh = me + ".new";
                // Downloaded to a .new file beside the installed exe and checked before anything
                // moves.
                Download(Blob(wanted), fresh, Convert.ToInt64(meta[0]), "Actualizez AutoPatcher");
                if (!string.Equals(Sha256(fresh, null), wanted, StringComparison.OrdinalIgnoreCase))
                    throw new PlayerError("AutoPatcher-ul nou a venit stricat.");
                Version v;
                // A build whose file version is not above this one is never swapped in, whatever
                // its hash.
                if (!Version.TryParse(FileVersionInfo.GetVersionInfo(fresh).FileVersion ?? "", out v) || v <= Config.Mine)
                {
                    // Not newer: remembered, so it is not fetched again.
                    TryDelete(fresh); File.WriteAllText(skip, wanted);
                }
                else
                {
                    TryDelete(me + ".old");
                    // The installed exe is renamed rather than overwritten, since Windows lets a
                    // running image be renamed but not replaced. The new copy starts and this
                    // window closes; Start in the new copy deletes the .old file.
                    File.Move(me, me + ".old");
                    File.Move(fresh, me);
                    Process.Start(me);
                    Ui(Close);
                    return;
                }
            }

            var cache = LoadCache();
            var need = new List<string>();
            // toHash counts only files whose size already matches, since only those get hashed; it
            // is the denominator of the check progress.
            long toHash = files.Where(kv => kv.Key != "AutoPatcher.exe").Sum(kv =>
            {
                var f0 = new FileInfo(Local(kv.Key));
                return f0.Exists && f0.Length == Convert.ToInt64(kv.Value[0]) ? f0.Length : 0;
            });
            long hashed = 0;
            State("Verific fișierele...", "");
            foreach (var kv in files)
            {
                // Checking stops promptly if the window closes mid-scan.
                if (closing) throw new OperationCanceledException();
                if (kv.Key == "AutoPatcher.exe") continue;
                string path = Local(kv.Key);
                string want = (string)kv.Value[1];
                long len = Convert.ToInt64(kv.Value[0]);
                string have = null;
                var fi = new FileInfo(path);
                if (fi.Exists)
                {
                    // A file hashed before, unchanged since, is not read again.
                    object[] c;
                    // Cache entries are length, last-write ticks and hash; a cached hash is
                    // trusted only when both length and time still match the file. It counts
                    // toward progress only if the size also matches the release.
                    if (cache.TryGetValue(kv.Key, out c) && c.Length == 3 && Convert.ToInt64(c[0]) == fi.Length
                        && Convert.ToInt64(c[1]) == fi.LastWriteTimeUtc.Ticks)
                    {
                        have = (string)c[2];
                        if (fi.Length == len) hashed += len;
                    }
                    else if (fi.Length == len)
                    {
                        // While hashing, the detail line names the file being read.
                        Ui(delegate { detail = kv.Key; });
                        long before = hashed;
                        // hashed advances per 4 MB read: with 300 MB to check, 150 MB done puts
                        // the bar at 0.5 with 150 / 300 MB beside it.
                        have = Sha256(path, delegate(long n) { hashed = before + n; Bar(toHash > 0 ? (double)hashed / toHash : 1, string.Format("Verificat {0:N0} / {1:N0} MB", hashed >> 20, toHash >> 20)); });
                    }
                    // A file whose size differs from the release is neither hashed nor cached, so
                    // have stays null and the file is fetched.
                    if (have != null) cache[kv.Key] = new object[] { fi.Length, fi.LastWriteTimeUtc.Ticks, have };
                }
                // A missing file has no hash and is always needed.
                if (!string.Equals(have, want, StringComparison.OrdinalIgnoreCase)) need.Add(kv.Key);
            }
            // The cache is saved before downloading so hashes found now survive a failed download.
            SaveCache(cache);
            Row(2, need.Count > 0 ? need.Count + " noi" : "la zi", need.Count == 0 ? "green" : "yellow");

            // total is the bytes to download; pulledAtStart lets progress count this update alone
            // although pulled spans the whole run.
            long total = need.Sum(r => Convert.ToInt64(files[r][0]));
            long pulledAtStart = Interlocked.Read(ref pulled);
            // At least total plus 64 MB must be free: 500 MB of files needs 564 MB. An
            // ArgumentException from DriveInfo skips the check rather than stopping the update.
            try { long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace; if (free < total + 64L * 1048576) throw new PlayerError(string.Format("Nu e loc pe disc: trebuie {0:N0} MB liberi, sunt {1:N0} MB.", (total >> 20) + 64, free >> 20)); } catch (ArgumentException) { }
            int done = 0;
            // Fetches one needed file: its blob goes to path.part, is hashed, and only then
            // replaces the real file, so a broken or cut download never overwrites a good file.
            // The cache is updated and saved after each file under a lock, since grab runs on up
            // to four threads.
            Action<string> grab = delegate(string rel)
            {
                string path = Local(rel);
                string sha = (string)files[rel][1];
                long size = Convert.ToInt64(files[rel][0]);
                // The shown count is done + 1, read without a lock, so parallel grabs can show the
                // same number.
                State(string.Format("Descarc ({0} din {1})", Volatile.Read(ref done) + 1, need.Count), rel);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Downloaded beside the real name, verified, then moved over it.
                Download(Blob(sha), path + ".part", size, null, total, pulledAtStart);
                if (!string.Equals(Sha256(path + ".part", null), sha, StringComparison.OrdinalIgnoreCase))
                { TryDelete(path + ".part"); throw new PlayerError(rel + " a venit stricat pe drum. Apasă Reîncearcă."); }
                TryDelete(path);
                File.Move(path + ".part", path);
                var fi = new FileInfo(path);
                lock (cache) { cache[rel] = new object[] { fi.Length, fi.LastWriteTimeUtc.Ticks, sha }; SaveCache(cache); }
                Interlocked.Increment(ref done);
            };
            // Small files four at a time.
            try
            {
                // Files under 16 MiB run four at a time; each comes down as a single part in
                // Download.
                Parallel.ForEach(need.Where(r => Convert.ToInt64(files[r][0]) < 16L << 20), new ParallelOptions { MaxDegreeOfParallelism = 4 }, grab);
            }
            catch (AggregateException ae)
            {
                // All failures from the parallel loop are collected; a cancellation is rethrown
                // before a PlayerError, and either before anything else.
                var all = ae.Flatten().InnerExceptions;
                // Report by importance, not by order of arrival.
                Exception reported = all.FirstOrDefault(e => e is OperationCanceledException) ??
                                     all.FirstOrDefault(e => e is PlayerError) ?? all[0];
                // ExceptionDispatchInfo rethrows the chosen exception with its own stack, so Guard
                // sees it unwrapped and Plain picks the matching message.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(reported).Throw();
            }
            // Big files one at a time, each in parts.
            foreach (string rel in need.Where(r => Convert.ToInt64(files[r][0]) >= 16L << 20)) grab(rel);
            // Step 3 marks every install step done; outside the install flow it is ignored.
            Step(3);
            // Runs only after every download has succeeded, so nothing is removed when an update
            // stops part way.
            RemoveGone(files.Keys);
            // The release may have just brought the game's settings file.
            Settings();

            // These two names are deleted unless the release lists them.
            foreach (string aux in new[] { "update.bat", ".update_cache.json" })
                if (!files.ContainsKey(aux)) TryDelete(Local(aux));

            Row(2, "la zi", "green"); Row(3, "", "off");
            // need.Count of 1 gives the one-file text, 0 the nothing-new text, and more the count
            // of files.
            State("Clientul este la zi", need.Count == 1 ? "1 fișier actualizat." :
                  need.Count <= 1 ? "Nu era nimic nou." : (need.Count + " fișiere actualizate."), Config.Green);
            Bar(1, "Versiunea " + version);
            // The start action runs on the UI thread: it launches the client with root as working
            // folder and closes the patcher.
            Button("Pornește jocul", delegate
            {
                Process.Start(new ProcessStartInfo(Local("metin2client.exe")) { WorkingDirectory = root, UseShellExecute = true });
                Close();
            });
        }

        /// <summary>
        /// Turns a release path with forward slashes into a Windows path under root.
        /// </summary>
        string Local(string rel) { return Path.Combine(root, rel.Replace('/', '\\')); }

        // ------------------------------------------------------------------
        // Network
        // ------------------------------------------------------------------
        static string Blob(string sha) { return Config.Base + "/blobs/" + sha.ToLowerInvariant(); }

        // The file list, checked against the public key built into the patcher.
        static Dictionary<string, object> SignedManifest()
        {
            // Fetches the signed envelope, a JSON object holding base64 manifest bytes and a
            // base64 signature, and checks the signature with the RSA public key below before
            // parsing those same bytes as the manifest. A missing or malformed envelope, including
            // a reply that is not a JSON object, becomes the unsigned-release error.
            var envelope = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Fetch(Config.Base + "/release/manifest.signed", 15000)) as Dictionary<string, object>;
            byte[] body, sig;
            try
            {
                body = Convert.FromBase64String((string)envelope["manifest"]);
                sig = Convert.FromBase64String((string)envelope["sig"]);
            }
            catch (Exception) { throw new PlayerError("Release-ul de pe server nu e semnat. Încearcă mai târziu."); }
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The key lives only in memory and is not kept in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString("<RSAKeyValue><Modulus>oKPBAWY0CrhwDN6Wyiw3ibo2n5utEf+2d8Napr0LNFdwEtmrPUNyCXt1W30g38q9GQGjwbGjACrjHaAnoAo0B3FxDVIIchc3MM3Os/yREkluUvcpo+Q+GCkAqgUAGnWb9cg75WKbZcrjSKw+PhEfv+jLc49xfNrmhMW4GttIgtkJbDeF91oJhdSKObLCXuzEbMdX69JxlJpEMdZn+lw7j0uidNURdx3Yzy7px/C6yg6ap2hlCS11JpMDAuxrSocn/tlGxLnzqrx5C8IF2M9UeS7wy59oEVXTTy8CDbU/4IP4Sz/7R3y8g38yM6WDY9o0/pr3VrW5/+CXJ4Npj79vwK0kRNLETGCW88ZfmVvv0NEUG11LzisIhJzCoQeqU15oiIwYfioHhyP01g1pU1Ikn9AuRnWc0sflzVUCb54SJrxrNTHiNom+NWgXSUDEKJm9UNrCyz45Xam9ubylcoUJSNqSLfjabHVqyNSIaE5/4ondhEKDS15ZcqFjtfsMAXyT</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // VerifyData hashes body with SHA-256 and checks sig as a PKCS#1 v1.5 signature;
                // only bytes that pass are parsed below.
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new PlayerError("Release-ul primit nu e cel semnat de RALTEFEN (o rețea l-a schimbat pe drum?). Nu instalez nimic din el.");
            }
            // The ?? throw form turns a body that is not a JSON object into a player error.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>
                ?? throw new PlayerError("Release-ul de pe server e stricat.");
        }

        /// <summary>
        /// Availability probe: downloads the same signed file with a five-second timeout and
        /// returns whether that worked, discarding the content.
        /// </summary>
        static bool ReleaseAnswers()
        {
            try { Fetch(Config.Base + "/release/manifest.signed", 5000); return true; }
            catch (WebException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// GETs url and returns the whole body as text; the timeout applies to the response and to
        /// each read.
        /// </summary>
        public static string Fetch(string url, int timeoutMs = 15000)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        // Big files come down in four ranged parts at once; each part retries
        // on its own and gives up if it crawls.
        void Download(string url, string dest, long size, string label, long total = -1, long pulledAtStart = 0)
        {
            // Downloads url into dest, which is pre-sized so parts can write at their own offsets
            // through shared-write streams. Files of 16 MiB or more use four ranged parts on
            // separate tasks, smaller ones one. When total is given, the bar shows progress over
            // the whole update through pulled rather than this file alone.
            if (size < 0)
            {
                // A negative size means unknown, so a HEAD request supplies it.
                var head = (HttpWebRequest)WebRequest.Create(url);
                head.Method = "HEAD"; head.Timeout = 15000;
                using (var probe = head.GetResponse()) size = probe.ContentLength;
            }
            long received = 0;
            var sw = Stopwatch.StartNew();
            double lastT = -1;
            object barLock = new object();
            // Reports come at most four a second unless the timer forces one every half second,
            // which keeps speed updating through a stall; the lock keeps parts from reporting at
            // once.
            Action<bool> report = delegate(bool force)
            {
                lock (barLock)
                {
                    double t = sw.Elapsed.TotalSeconds; if (!force && t - lastT < 0.25) return; lastT = t;
                    long got = Interlocked.Read(ref received);
                    double speed = Speed();
                    Row(3, string.Format("{0:N1} MB/s", speed), "yellow");
                    // With total set, the bar is this update's share: 50 MiB pulled since the
                    // start of a 200 MiB update gives 0.25, shown as 50 / 200 MB.
                    long denom = total > 0 ? total : size, num = total > 0 ? Math.Min(total, Interlocked.Read(ref pulled) - pulledAtStart) : got;
                    Bar(denom > 0 ? (double)num / denom : -1,
                        string.Format("{0}{1:N1} MB/s   ·   {2:N0} / {3:N0} MB", label != null ? label + "   ·   " : "", speed, num >> 20, denom >> 20));
                }
            };
            // SetLength gives the file its full size up front; Math.Max turns an unknown length of
            // -1 into 0.
            using (var sparse = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Write)) sparse.SetLength(Math.Max(0, size));

            using (var tick = new System.Threading.Timer(delegate { report(true); }, null, 500, 500))
            {
                // A 100 MiB file gives a chunk of 26,214,400 bytes, so part 3 covers bytes
                // 78,643,200 to 104,857,599; the last chunk may be shorter.
                int parts = size >= (16L << 20) ? 4 : 1;
                long chunk = (size + parts - 1) / parts;
                var workers = Enumerable.Range(0, parts).Select(i => Task.Run(delegate
                {
                    // A zero-length file makes start greater than end, so nothing is requested.
                    long start = i * chunk, end = Math.Min(size, start + chunk) - 1;
                    if (start > end) return;
                    for (int attempts = 1; ; attempts++)
                    {
                        // before marks where this attempt began, to judge whether it made
                        // progress.
                        long before = start;
                        try
                        {
                            var request = (HttpWebRequest)WebRequest.Create(url);
                            request.Timeout = 30000; request.ReadWriteTimeout = 15000;
                            // A Range header goes out for every part of a split file, and for a
                            // single part resuming after a failure, since start has then moved
                            // past 0.
                            if (parts > 1 || start > 0) request.AddRange(start, end);
                            using (var response = (HttpWebResponse)request.GetResponse())
                            {
                                // A server that ignores Range sends the whole file from offset 0,
                                // so any status but 206 is refused.
                                if ((parts > 1 || start > 0) && response.StatusCode != HttpStatusCode.PartialContent)
                                    throw new PlayerError("Serverul nu dă bucăți de fișier.");
                                using (var stream = response.GetResponseStream())
                                using (var f = new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.Write, 1 << 20))
                                {
                                    // Each attempt writes from where the last one stopped.
                                    f.Position = start;
                                    var buf = new byte[1 << 20];
                                    int r;
                                    var era = Stopwatch.StartNew();
                                    long crawled = start;
                                    // Reads never go past this part's end, so neighbouring parts
                                    // are not overwritten.
                                    while (start <= end && (r = stream.Read(buf, 0, (int)Math.Min(buf.Length, end - start + 1))) > 0)
                                    {
                                        if (closing) throw new OperationCanceledException();   // the window closed mid-run
                                        f.Write(buf, 0, r);
                                        start += r;
                                        Interlocked.Add(ref received, r);
                                        Interlocked.Add(ref pulled, r);
                                        report(false);
                                        // A live connection crawling below ~32 kB/s is dropped and retried.
                                        if (era.Elapsed.TotalSeconds >= 15)
                                        {
                                            // Every 15 seconds the part must have gained 480 KiB;
                                            // less counts as a failed attempt, retried from where
                                            // it stopped.
                                            if (start - crawled < 480L << 10) throw new IOException("the part crawled");
                                            era.Restart(); crawled = start;
                                        }
                                    }
                                }
                            }
                            // A stream that ends before the part's last byte counts as a failure
                            // too.
                            if (start > end) break;
                            throw new IOException("the part ended early");
                        }
                        catch (Exception fault) when ((fault is WebException || fault is IOException) && attempts < 4 && !closing)
                        {
                            // A part that made real progress gets its attempts back.
                            if (start - before >= 1 << 20) attempts = 0;
                            // Waits 1, 2 then 3 seconds before the second, third and fourth tries;
                            // after a reset it waits 1 second and counting starts again at 1.
                            Thread.Sleep(1000 * Math.Max(1, attempts));
                        }
                        catch (IOException) when (!closing)
                        {
                            // The fourth IO failure gives up with a player message; a WebException
                            // on the fourth try is not caught here and reaches Plain as a network
                            // error.
                            throw new PlayerError("Descărcarea s-a întrerupt de mai multe ori. Apasă Reîncearcă.");
                        }
                    }
                })).ToArray();
                // The first failure among the parts is rethrown and the others are dropped.
                try { Task.WaitAll(workers); }
                catch (AggregateException ae) { throw ae.Flatten().InnerExceptions.First(); }
            }
        }

        /// <summary>
        /// Hashes a file in 4 MB reads and returns 64 lowercase hex characters, the format the
        /// manifest check expects. progress, if given, receives the bytes read so far after each
        /// block.
        /// </summary>
        static string Sha256(string path, Action<long> progress)
        {
            using (var sha = SHA256.Create())
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                var buf = new byte[1 << 22];   // 4 MB reads
                long done = 0;
                int r;
                while ((r = file.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, r, null, 0);
                    done += r;
                    if (progress != null) progress(done);
                }
                // An empty final block finishes the hash once all data has gone through
                // TransformBlock.
                sha.TransformFinalBlock(buf, 0, 0);
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// JSON list of release paths from the last update, used to spot files a new release drops.
        /// </summary>
        string ListPath { get { return Path.Combine(root, ".patcher_files.json"); } }

        // Files on the previous list but not on this one are deleted; the list
        // is rewritten after the changes.
        void RemoveGone(ICollection<string> now)
        {
            // Deletes files listed last time that the new release lacks, as ReleaseNames.Gone and
            // ReleaseNames.Delete decide, with the client and patcher exe names passed to Gone.
            // Files that fail to delete stay on the new list so a later run tries again. A missing
            // or unreadable list means nothing is deleted.
            var old = new List<string>();
            try { old.AddRange(((object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ListPath))).Cast<string>()); } catch (Exception) { }
            var orphans = ReleaseNames.Gone(old, now, "metin2client.exe", "AutoPatcher.exe").Where(rel => !ReleaseNames.Delete(root, rel)).ToList();
            // The list is written only when the release includes the client exe.
            if (!now.Contains("metin2client.exe", StringComparer.OrdinalIgnoreCase)) return;
            try
            {
                File.WriteAllText(ListPath + ".part", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(now.Concat(orphans).ToArray()));
                // The new list is written beside the old and then swapped in, so a failure leaves
                // the previous list whole.
                if (File.Exists(ListPath)) File.Replace(ListPath + ".part", ListPath, null); else File.Move(ListPath + ".part", ListPath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Per-file hash cache; deleting it, as the first tool does, forces every file to be hashed
        /// again.
        /// </summary>
        string CachePath { get { return Path.Combine(root, ".patcher_cache.json"); } }

        /// <summary>
        /// Any read or parse failure gives an empty cache, so every present file is hashed.
        /// </summary>
        Dictionary<string, object[]> LoadCache()
        {
            try { return ((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(CachePath))).ToDictionary(kv => kv.Key, kv => (object[])kv.Value); }
            catch (Exception) { return new Dictionary<string, object[]>(); }
        }

        /// <summary>
        /// Only IO errors are ignored here; a cache that cannot be saved just means more hashing
        /// next run.
        /// </summary>
        void SaveCache(Dictionary<string, object[]> cache)
        {
            try
            {
                File.WriteAllText(CachePath, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(cache));
            }
            catch (IOException) { }
        }

        /// <summary>
        /// True only when a process named like the client exe runs from this install's own path;
        /// clients elsewhere, and processes whose path cannot be read, do not count. A null root
        /// means no install yet.
        /// </summary>
        public static bool GameRunning(string root)
        {
            if (root == null) return false;
            string client = Path.GetFullPath(Path.Combine(root, "metin2client.exe"));
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("metin2client.exe")))
                using (p)
                {
                    // Only a client started from this install's folder counts.
                    IntPtr process = OpenProcess(0x1000 /* query limited info */, false, p.Id);
                    // A process that cannot be opened for query is skipped.
                    if (process == IntPtr.Zero) continue;
                    try
                    {
                        // A 1024-character buffer; size goes in as its capacity and comes back as
                        // the path's length.
                        var path = new StringBuilder(1024);
                        int size = path.Capacity;
                        if (QueryFullProcessImageName(process, 0, path, ref size) &&
                            string.Equals(path.ToString(), client, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    finally { CloseHandle(process); }
                }
            return false;
        }

        /// <summary>
        /// Win32 imports used by GameRunning to read another process's image path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Deletes a file if present, ignoring one that is in use or protected.
        /// </summary>
        public static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Opens what through the shell, for the folder tool an Explorer window; failures are
        /// ignored.
        /// </summary>
        static void TryStart(string what)
        {
            try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        /// <summary>
        /// Shortcut locations, public so code outside this class can reach them.
        /// </summary>
        public static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RALTEFEN.lnk"); } }
        public static string MenuDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RALTEFEN"); } }

        // Desktop and Start menu links, made through WScript.Shell.
        static void Shortcuts(string target)
        {
            // Makes a desktop link to the patcher, then a Start menu folder with a launch link and
            // an uninstall link that passes --uninstall. If that folder cannot be made, only the
            // desktop link is attempted.
            MakeLink(DesktopLink, target, "");
            try { Directory.CreateDirectory(MenuDir); } catch (Exception) { return; }
            MakeLink(Path.Combine(MenuDir, "RALTEFEN.lnk"), target, "");
            MakeLink(Path.Combine(MenuDir, "Dezinstalează RALTEFEN.lnk"), target, "--uninstall");
        }
        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object, late-bound; the link starts in the
        /// target's folder and uses its first icon. Any failure leaves no link and is not reported.
        /// </summary>
        static void MakeLink(string lnk, string target, string arguments)
        {
            try
            {
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                link.TargetPath = target;
                link.Arguments = arguments;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.IconLocation = target + ",0";
                link.Save();
            }
            catch (Exception) { }
        }

        // One row in Settings > Apps.
        static void RegisterUninstall(string dir, string exe)
        {
            // Writes the per-user entry in the installed apps list. UninstallString runs this
            // patcher with --uninstall, which Main turns into the uninstall-only window; NoModify
            // and NoRepair hide those buttons. InstallLocation is what Registered reads back on
            // later runs. Failures are ignored.
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RALTEFEN2"))
                {
                    key.SetValue("DisplayName", "RALTEFEN");
                    key.SetValue("Publisher", "RALTEFEN");
                    key.SetValue("DisplayIcon", exe + ",0");
                    // The first three parts of this patcher's version.
                    key.SetValue("DisplayVersion", Config.Mine.ToString(3));
                    key.SetValue("InstallLocation", dir);
                    key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Entry point: chooses between the elevated folder helper and the window.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The Windows Forms UI and the hosted WPF content both need a single-threaded apartment on
        /// the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The elevated helper that Install starts with runas opens no window.
            if (args.Length == 2 && args[0] == "--setup") return Setup(args[1]);
            Application.EnableVisualStyles();
            // A first argument of --uninstall opens the uninstall-only window; anything else
            // starts the normal run.
            Application.Run(new PatcherForm(args.Length > 0 && args[0] == "--uninstall"));
            return 0;
        }

        // Creates the install folder and lets the built-in Users group modify it, so the copy that
        // waits on this one can write into it without elevation. Only a folder the install itself
        // would take is touched.
        static int Setup(string dir)
        {
            // Returns 0 on success, 2 when SafeInstallDir refuses the folder and 1 on any
            // exception. The added rule gives the built-in Users group modify rights, inherited by
            // subfolders and files, so the unelevated patcher can fill the folder afterwards.
            try
            {
                if (!PatcherForm.SafeInstallDir(dir)) return 2;
                var info = Directory.CreateDirectory(dir);
                var acl = info.GetAccessControl();
                acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                info.SetAccessControl(acl);
                return 0;
            }
            catch (Exception) { return 1; }
        }
    }

    // An error whose message is already in the player's words.
    class PlayerError : Exception
    {
        /// <summary>
        /// Exceptions of this type carry a message that Plain shows exactly as written.
        /// </summary>
        public PlayerError(string message) : base(message) { }
    }
}
