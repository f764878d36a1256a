/*
 * Shows a badge. Set stores the text and an ok flag, resizes the control to the measured text plus
 * room for the dot and padding, then repaints. OnPaint draws a wash with fully rounded ends, a dot
 * and the label, in success tones when ok and warning tones otherwise.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>Rounded badge showing the service state with a coloured dot and label.</summary>
internal sealed class StatusPill : Control
{
    private bool _ok;

    public StatusPill()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = new Font("Segoe UI Semibold", 9f);
    }

    public void Set(string text, bool ok)
    {
        _ok = ok;
        Text = text;
        Size size = TextRenderer.MeasureText(text, Font);
        float k = Theme.Scale(this);
        // Width adds 30 scaled units to the text: 22 to where the label starts plus 8 on the
        // right. Height adds 10 for vertical padding.
        Size = new Size(size.Width + (int)(30 * k), size.Height + (int)(10 * k));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float k = Theme.Scale(this);
        Color tone = _ok ? Theme.Success : Theme.Warning;
        // A radius of half the height makes the short ends semicircles.
        using (GraphicsPath shape = Theme.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
        using (SolidBrush wash = new SolidBrush(_ok ? Theme.SuccessSoft : Theme.WarningSoft))
            g.FillPath(wash, shape);

        float dot = 7f * k;
        using (SolidBrush light = new SolidBrush(tone))
            g.FillEllipse(light, 10 * k, (Height - dot) / 2f, dot, dot);

        // The label starts at 22, just past the dot, which spans 10 to 17.
        Rectangle label = new Rectangle((int)(22 * k), 0, Width - (int)(22 * k), Height);
        TextRenderer.DrawText(g, Text, Font, label, tone, TextFormatFlags.VerticalCenter);
    }
}
