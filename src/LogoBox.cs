using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// The program's logo: an accent rounded square with a white monitor and an arrow reaching into
/// it. Everything is drawn in fractions of the side, so any size works (48 in About, 28 in the bar).
/// </summary>
internal sealed class LogoBox : Control
{
    public LogoBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(48, 48);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Квадрат по меньшей стороне, по центру.
        float s = Math.Min(Width, Height) - 1;
        float x = (Width - 1 - s) / 2f, y = (Height - 1 - s) / 2f;
        using (GraphicsPath plate = Theme.Rounded(new RectangleF(x, y, s, s), s * 0.24f))
        using (SolidBrush fill = new SolidBrush(Theme.Accent))
            g.FillPath(fill, plate);

        PointF P(float fx, float fy) => new PointF(x + fx * s, y + fy * s);
        using Pen pen = new Pen(Color.White, Math.Max(1.5f, s * 0.075f)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };

        // монитор на подставке
        using (GraphicsPath screen = Theme.Rounded(new RectangleF(x + 0.2f * s, y + 0.22f * s, 0.6f * s, 0.42f * s), s * 0.06f))
            g.DrawPath(pen, screen);
        g.DrawLine(pen, P(0.5f, 0.64f), P(0.5f, 0.76f));
        g.DrawLine(pen, P(0.36f, 0.78f), P(0.64f, 0.78f));

        // стрелка «туда»: из левого нижнего угла экрана в правый верхний
        g.DrawLine(pen, P(0.37f, 0.53f), P(0.61f, 0.34f));
        g.DrawLines(pen, new[] { P(0.47f, 0.33f), P(0.61f, 0.34f), P(0.62f, 0.47f) });
    }
}
