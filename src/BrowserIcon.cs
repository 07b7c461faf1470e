using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalviRel
{
    /// <summary>
    /// A toolbar button that draws its glyph with lines: back, reload, go, star or hide.
    /// </summary>
    internal sealed class BrowserIcon : Button
    {
        private readonly string name;

        public BrowserIcon(string name, string accessibleName)
        {
            this.name = name;
            AccessibleName = accessibleName;
            AccessibleRole = AccessibleRole.PushButton;
            Cursor = Cursors.Hand;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
        }

        // Fills the star; the caller invalidates the control after changing it.
        public bool Selected { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float x = Width / 2f, y = Height / 2f, r = 9;
            Color color = Enabled ? Color.FromArgb(26, 37, 54) : Color.FromArgb(176, 184, 196);
            using (var pen = new Pen(color, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                switch (name)
                {
                    case "back": Arrow(g, pen, x, y, r, -1); break;
                    case "go": Arrow(g, pen, x, y, r, 1); break;
                    case "reload":
                        g.DrawArc(pen, x - r, y - r, 2 * r, 2 * r, -60, 300);
                        g.DrawLines(pen, new[] { new PointF(x + r / 2 - 5, y - r), new PointF(x + r / 2 + 1, y - r + 1), new PointF(x + r / 2, y - r - 6) });
                        break;
                    case "star":
                        var points = new PointF[10];
                        for (int i = 0; i < 10; i++)
                        {
                            double angle = Math.PI * (i / 5.0 - 0.5), radius = i % 2 == 0 ? r + 1 : (r + 1) * 0.45;
                            points[i] = new PointF(x + (float)(radius * Math.Cos(angle)), y + (float)(radius * Math.Sin(angle)));
                        }
                        if (Selected) using (var brush = new SolidBrush(Color.FromArgb(245, 176, 0))) g.FillPolygon(brush, points);
                        g.DrawPolygon(pen, points);
                        break;
                    case "hide":
                        g.DrawLines(pen, new[] { new PointF(x - r, y + r / 2), new PointF(x, y - r / 2), new PointF(x + r, y + r / 2) });
                        break;
                }
            }
        }

        private static void Arrow(Graphics g, Pen pen, float x, float y, float r, int direction)
        {
            g.DrawLine(pen, x - direction * r, y, x + direction * r, y);
            g.DrawLines(pen, new[] { new PointF(x + direction * (r - 6), y - 6), new PointF(x + direction * r, y), new PointF(x + direction * (r - 6), y + 6) });
        }
    }
}
