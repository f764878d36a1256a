using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// The field's display face — one clear line in a large font — with a quiet copy mark at its right
/// end. The text and mark turn accent coloured while the pointer is over it.
/// </summary>
internal sealed class CopyLabel : Label
{
    public CopyLabel()
    {
        AutoSize = true;
        Font = Theme.Big;
        ForeColor = Theme.Text;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 0, 12);
        // The 34-unit right padding reserves room for the copy mark painted in OnPaint. AutoSize
        // counts it in the width.
        Padding = new Padding(0, 0, 34, 0);
    }

    protected override void OnMouseEnter(System.EventArgs e) { ForeColor = Theme.Accent; base.OnMouseEnter(e); }
    protected override void OnMouseLeave(System.EventArgs e) { ForeColor = Theme.Text; base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float k = Theme.Factor;
        float size = 11f * k, offset = 4f * k, radius = 2.5f * k;
        // The mark starts 6 units into that padding. The back square sits lower-left, and the
        // front square is shifted right and up by offset.
        float right = Width - Padding.Right + 6f * k;
        float top = (Height - size - offset) / 2f;
        // ForeColor equals Accent only while hovered, so the mark follows the text's hover colour.
        Color ink = ForeColor == Theme.Accent ? Theme.Accent : Theme.TextMuted;
        using Pen line = new Pen(ink, 1.4f * k);
        using GraphicsPath front = Theme.Rounded(new RectangleF(right + offset, top, size, size), radius);
        using GraphicsPath back = Theme.Rounded(new RectangleF(right, top + offset, size, size), radius);
        // Two overlapping squares, the standard copy mark.
        using (SolidBrush fill = new SolidBrush(BackColor))
        {
            g.DrawPath(line, front);
            // Filling the back square after the front outline erases the overlap, so the back
            // square is drawn on top.
            g.FillPath(fill, back);
            g.DrawPath(line, back);
        }
    }
}
