/*
 * A Windows Forms control that paints an animated loading splash. The given name is shown as a
 * large gradient first word over a letter-spaced rest. Behind it sits a soft glow, and below it a
 * spinning arc. A 16 ms timer advances the arc 6 degrees and repaints on each tick, about one turn
 * per 960 ms. All sizes are multiplied by the vertical DPI over 96.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Ralmetra.Launcher
{
    internal sealed class LoadingSplash : Control
    {
        public LoadingSplash(string name, Color background)
        {
            // Splits at the first space into at most two parts. Example: "Alpha Beta Gamma" gives
            // top "ALPHA" and bottom "BETA GAMMA"; an empty name leaves both empty.
            string[] parts = name.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            top = parts.Length != 0 ? parts[0].ToUpperInvariant() : "";
            bottom = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
            BackColor = background;
            // Double-buffered full custom painting avoids flicker from the per-tick repaints;
            // ResizeRedraw repaints the whole control on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            timer.Tick += delegate(object? sender, EventArgs args)
            {
                // The modulo keeps the angle in 0 to 360 no matter how long the splash runs.
                angle = (angle + 6f) % 360f;
                Invalidate();
            };
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Example: at 144 DPI the scale is 1.5, so the title font is 81 px.
            float scale = graphics.DpiY / 96f;
            PointF center = new PointF(Width / 2f, Height / 2f - 30f * scale);
            using (var glow = new GraphicsPath())
            {
                // Radial glow with a 260 px base radius, fading from alpha 46 at the center to
                // fully transparent at the edge.
                float radius = 260f * scale;
                glow.AddEllipse(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
                using var brush = new PathGradientBrush(glow);
                brush.CenterColor = Color.FromArgb(46, Orange);
                brush.SurroundColors = new[]
                {
                    Color.FromArgb(0, Orange)
                };
                graphics.FillPath(brush, glow);
            }
            using Font bigFont = new Font("Segoe UI", 54f * scale, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
            using Font smallFont = new Font("Segoe UI", 20f * scale, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
            using Font labelFont = new Font("Segoe UI", 13f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            using var align = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            var wordArea = new RectangleF(0f, center.Y - 70f * scale, Width, 64f * scale);
            using (var gold = new LinearGradientBrush(wordArea, Gold, Color.FromArgb(226, 64, 11), LinearGradientMode.Vertical))
            {
                graphics.DrawString(top, bigFont, gold, wordArea, align);
            }
            if (bottom.Length > 0)
            {
                // Puts a space between letters. Example: "BETA" becomes "B E T A".
                string spaced = string.Join(" ", bottom.ToCharArray());
                using var white = new SolidBrush(Color.FromArgb(235, 240, 248));
                graphics.DrawString(spaced, smallFont, white, new RectangleF(0f, center.Y - 8f * scale, Width, 30f * scale), align);
            }
            float spin = 15f * scale;
            var arcCenter = new PointF(Width / 2f, center.Y + 62f * scale);
            var arc = new RectangleF(arcCenter.X - spin, arcCenter.Y - spin, spin * 2f, spin * 2f);
            using (var track = new Pen(Color.FromArgb(40, 255, 255, 255), 3f * scale))
            {
                // A faint full circle serves as the track, with the bright 100-degree arc drawn
                // over it, starting at the current angle.
                graphics.DrawEllipse(track, arc);
            }
            using (var spinner = new Pen(Orange, 3f * scale))
            {
                spinner.StartCap = LineCap.Round;
                spinner.EndCap = LineCap.Round;
                graphics.DrawArc(spinner, arc, angle, 100f);
            }
            using var gray = new SolidBrush(Muted);
            graphics.DrawString("Carregando...", labelFont, gray, new RectangleF(0f, arcCenter.Y + spin + 8f * scale, Width, 22f * scale), align);
        }

        /// <summary>
        /// The timer is stopped and released together with the control, so no tick invalidates a
        /// disposed control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Stop();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }

        private static readonly Color Orange = Color.FromArgb(255, 138, 31);

        private static readonly Color Gold = Color.FromArgb(255, 210, 63);

        private static readonly Color Muted = Color.FromArgb(163, 172, 194);

        private readonly string top;

        private readonly string bottom;

        private float angle;

        /// <summary>
        /// A Windows Forms timer, so ticks run on the UI thread and may call Invalidate directly.
        /// </summary>
        private readonly Timer timer = new Timer
        {
            Interval = 16
        };
    }
}
