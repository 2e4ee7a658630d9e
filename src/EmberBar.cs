using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PririRex
{
    // The progress bar in the card's well: a dark track, an ember fill with a glowing head, and a
    // glow that runs back and forth while work goes on with no known progress.
    class EmberBar
    {
        public readonly Canvas Root;
        readonly Rectangle fill;
        readonly Image head, glow;
        readonly double left, inner;                  // where the fill starts, and its room inside the rim
        readonly float dpi;
        double target = -1, shown;
        bool busy;

        // r is in the stage's 1280 x 800 units; dpi is the screen's scale.
        public EmberBar(System.Drawing.Rectangle r, float dpi)
        {
            this.dpi = dpi;
            left = r.X + 4; inner = r.Width - 8;
            Root = new Canvas { Width = r.Width, Height = r.Height, IsHitTestVisible = false, Opacity = 0 };
            Canvas.SetLeft(Root, r.X);
            Canvas.SetTop(Root, r.Y);
            Root.Children.Add(new Border
            {
                Width = r.Width, Height = r.Height, CornerRadius = new CornerRadius(r.Height / 2.0),
                Background = new SolidColorBrush(Color.FromArgb(230, 14, 9, 6)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(160, Config.Gold.R, Config.Gold.G, Config.Gold.B)), BorderThickness = new Thickness(1)
            });
            // The gradient spans the whole track, so the colour under the edge tells how far it is.
            fill = new Rectangle
            {
                Height = r.Height - 8, RadiusX = (r.Height - 8) / 2.0, RadiusY = (r.Height - 8) / 2.0,
                Fill = new LinearGradientBrush(Color.FromRgb(Config.Gold.R, Config.Gold.G, Config.Gold.B),
                    Color.FromRgb(Config.Red.R, Config.Red.G, Config.Red.B), new Point(0, 0), new Point(inner, 0)) { MappingMode = BrushMappingMode.Absolute }
            };
            Canvas.SetLeft(fill, 4);
            Canvas.SetTop(fill, 4);
            head = new Image { Source = Stage.Picture("light_flame.png"), Width = r.Height * 2, Height = r.Height * 2, Opacity = 0 };
            Canvas.SetTop(head, -r.Height / 2.0);
            glow = new Image { Source = Stage.Picture("light_flame.png"), Width = r.Height * 3, Height = r.Height, Opacity = 0, Stretch = Stretch.Fill };
            Root.Children.Add(fill);
            Root.Children.Add(glow);
            Root.Children.Add(head);
        }

        // 0..1, or negative for no known progress. Called every frame; Tick does the work.
        public void Set(double p) { target = p; }

        public void SetBusy(bool on) { busy = on; }

        public void Tick(double now, double dt)
        {
            // A drop, as when a new run begins, shows at once; a rise eases in.
            double aim = Math.Max(0, Math.Min(1, target));
            if (aim < shown) shown = aim; else shown += (aim - shown) * Math.Min(1, dt * 6);
            // The edge lands on whole screen pixels, so the fill does not shimmer as it creeps.
            double width = shown > 0 ? Math.Max(0, Math.Round((left + inner * shown) * dpi) / dpi - left) : 0;
            fill.Width = width;
            Canvas.SetLeft(head, 4 + width - head.Width / 2);
            head.Opacity = target > 0 && target < 1 ? 0.9 : 0;
            // The busy glow swings from end to end and back in about three seconds.
            Canvas.SetLeft(glow, 4 + (1 - Math.Cos(now * 2.1)) / 2 * (inner - glow.Width));
            glow.Opacity += ((busy ? 0.85 : 0) - glow.Opacity) * Math.Min(1, dt * 6);
            // The folder box sits in the same well, so with nothing to show the bar fades out.
            Root.Opacity += ((target >= 0 || busy ? 1 : 0) - Root.Opacity) * Math.Min(1, dt * 5);
        }
    }
}
