/*
 * Paints a progress bar as a dark rounded track with a gold vertical-gradient fill. A value of
 * zero or more fills that fraction of the width, capped at 1. A negative value enables a 40 ms
 * timer that advances the phase by 0.02 per tick, so one sweep takes 50 ticks, about two seconds.
 * Each sweep moves a quarter-width band from left to right.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OriginsLauncher
{
    /// <summary>Gold progress bar; a negative value plays an endless sweep.</summary>
    internal sealed class GoldProgress : Control
    {
        private double m_value;
        private float m_phase;
        private readonly Timer m_timer = new Timer { Interval = 40 };

        public GoldProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            m_timer.Tick += delegate { m_phase = (m_phase + 0.02f) % 1f; Invalidate(); };
        }

        public double Value
        {
            get { return m_value; }
            // Any value of zero or more stops the sweep timer.
            set { m_value = value; m_timer.Enabled = value < 0; Invalidate(); }
        }

        protected override void Dispose(bool disposing) { if (disposing) m_timer.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // The half-pixel inset puts the one-pixel outline on pixel centres.
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float radius = Height / 2f;
            using (GraphicsPath track = Theme.RoundedRect(box, radius))
            using (SolidBrush trough = new SolidBrush(Color.FromArgb(200, 8, 9, 12)))
            {
                g.FillPath(trough, track);
                using (Pen line = new Pen(Theme.Line)) g.DrawPath(line, track);
            }

            RectangleF fill;
            if (m_value < 0)
            {
                float band = box.Width * 0.25f;
                // The band starts fully left of the box at phase 0 and ends at its right edge at
                // phase 1. With a width of 200, the band is 50 wide, so phase 0.5 places it at
                // box.X + 75; Intersect trims it at the edges.
                fill = new RectangleF(box.X + (box.Width + band) * m_phase - band, box.Y, band, box.Height);
                fill.Intersect(box);
            }
            else fill = new RectangleF(box.X, box.Y, (float)(box.Width * Math.Min(1, m_value)), box.Height);

            // Fills no wider than the corner radius are skipped. With a height of 10 the radius is
            // 5, so early progress and the sweep's entering and leaving edges paint no gold.
            if (fill.Width <= radius) return;
            using (GraphicsPath path = Theme.RoundedRect(fill, radius))
            using (LinearGradientBrush brush = new LinearGradientBrush(fill,
                Theme.GoldLight, Theme.Gold, LinearGradientMode.Vertical))
                g.FillPath(brush, path);
        }
    }
}
