/*
 * Paints a panel as a bordered card on its parent's colour: the background pass clears to the
 * parent colour, then fills and outlines a path from Theme.Rounded in the card and border colours.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>Rounded card with a thin border, painted over its parent's background.</summary>
internal sealed class CardPanel : Panel
{
    public CardPanel()
    {
        // UserPaint with AllPaintingInWmPaint sends the background through the override below, and
        // ResizeRedraw repaints the whole card so the corners follow a new size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Padding = new Padding(20, 18, 20, 18);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath card = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8f * Theme.Scale(this));
        using SolidBrush fill = new SolidBrush(Theme.Card);
        using Pen edge = new Pen(Theme.Border);
        // The path runs from 0.5 to Width - 1, so a one-pixel pen sits centred on pixel rows and
        // the right and bottom edges stay inside the control.
        g.FillPath(fill, card);
        g.DrawPath(edge, card);
    }
}
