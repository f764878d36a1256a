/*
 * Paints a toolbar button made of three parts: a rounded plate coloured by FillColor, a glyph
 * built from strokes and dots by DrawGlyph, and a label to the glyph's right. The mouse handlers
 * set hover and press flags and repaint. With Toggle set, each click flips Checked, which repaints
 * and raises CheckedChanged. Ink is white on the solid accent plate, accent on the soft wash, and
 * muted when disabled. The constructor sizes the button from its measured text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// Toolbar button: a small vector glyph and a label on a rounded plate with a soft accent wash,
/// which turns solid accent while checked or pressed and shifts a shade on hover.
///
/// With <see cref="Toggle"/> set, a click flips <see cref="Checked"/>; otherwise the highlight
/// simply tracks the pointer.
/// </summary>
internal sealed class IconButton : Button
{
    /// <summary>
    /// Fixed at construction and chooses the DrawGlyph case. A value with no case draws only the
    /// plate and label.
    /// </summary>
    private readonly Glyph _glyph;
    private bool _hover, _down, _checked;
    private const int IconLeft = 10;

    public bool Toggle { get; set; }

    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Returns early on an unchanged value, so CheckedChanged fires only on a real change.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IconButton(Glyph glyph, string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        _glyph = glyph;
        Text = text;
        Font = Theme.Base;
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        // The measured width is divided by Theme.Factor before adding 35 for the glyph area and a
        // 12 right margin. For example, a 60-pixel measurement with Factor 1.5 gives 40, so Size
        // becomes 87 by 34.
        int textWidth = (int)Math.Ceiling(TextRenderer.MeasureText(text, Font).Width / Theme.Factor);
        Size = new Size(35 + textWidth + 12, 34);
    }

    protected override void OnClick(EventArgs e)
    {
        // Checked flips before base.OnClick raises Click, so Click handlers see the new state.
        if (Toggle) Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the press flag, so a press dragged off the button does not stay solid.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's colour fills the corners left outside the rounded plate.
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float k = Theme.Scale(this);
        Color fill = FillColor();
        // Uses the same priority as FillColor: disabled first, then checked or pressed. This keeps
        // the ink readable against whichever plate is drawn.
        Color ink = !Enabled ? Theme.TextMuted : (_checked || _down) ? Color.White : Theme.Accent;

        using (GraphicsPath shape = Theme.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 7f * k))
        using (SolidBrush plate = new SolidBrush(fill)) g.FillPath(plate, shape);

        using Pen pen = new Pen(ink, 1.6f * k) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using SolidBrush dot = new SolidBrush(ink);
        // The glyph centre sits 19 scaled units from the left and halfway down. The glyph shapes
        // reach up to 9 units either side of it, inside the 35 reserved for them.
        DrawGlyph(g, pen, dot, 19f * k, Height / 2f, k);

        // The label starts at the same 35 units the constructor reserves and runs to the right
        // edge. NoPrefix keeps an ampersand in the text from turning into a mnemonic underline.
        int x = (int)(35f * k);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), ink, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }

    private void DrawGlyph(Graphics g, Pen pen, Brush brush, float cx, float cy, float k)
    {
        switch (_glyph)
        {
            case Glyph.Fit:
                // r is the half-size of the framed square and corner is the length of each bracket
                // arm. Each DrawLines call draws one L with its bend at a corner.
                float r = 8f * k, corner = 5f * k;
                // four corner brackets
                g.DrawLines(pen, new[] { new PointF(cx - r, cy - r + corner), new PointF(cx - r, cy - r), new PointF(cx - r + corner, cy - r) });
                g.DrawLines(pen, new[] { new PointF(cx + r - corner, cy - r), new PointF(cx + r, cy - r), new PointF(cx + r, cy - r + corner) });
                g.DrawLines(pen, new[] { new PointF(cx + r, cy + r - corner), new PointF(cx + r, cy + r), new PointF(cx + r - corner, cy + r) });
                g.DrawLines(pen, new[] { new PointF(cx - r + corner, cy + r), new PointF(cx - r, cy + r), new PointF(cx - r, cy + r - corner) });
                break;

            case Glyph.Keyboard:
                using (GraphicsPath body = Theme.Rounded(new RectangleF(cx - 9f * k, cy - 6f * k, 18f * k, 12f * k), 2f * k))
                    g.DrawPath(pen, body);
                // Eight dots stand for keys, in two rows of four. Their x offsets are -5.4, -1.8,
                // 1.8 and 5.4, and subtracting half the dot size centres each dot. The line below
                // is a space bar.
                float key = 1.8f * k;
                for (int row = 0; row < 2; row++)
                    for (int col = 0; col < 4; col++)
                        g.FillEllipse(brush, cx - 5.4f * k + col * 3.6f * k - key / 2, cy - 2.8f * k + row * 3f * k - key / 2, key, key);
                g.DrawLine(pen, cx - 3.5f * k, cy + 3.3f * k, cx + 3.5f * k, cy + 3.3f * k);
                break;

            case Glyph.Log:
                using (GraphicsPath sheet = Theme.Rounded(new RectangleF(cx - 7f * k, cy - 8.5f * k, 14f * k, 17f * k), 2f * k))
                    g.DrawPath(pen, sheet);
                // Three text lines are spaced 3.5 units apart. The last one ends at +1 instead of
                // +3.5, so it is shorter.
                for (int i = 0; i < 3; i++)
                    g.DrawLine(pen, cx - 3.5f * k, cy - 3.5f * k + i * 3.5f * k, cx + (i == 2 ? 1 : 3.5f) * k, cy - 3.5f * k + i * 3.5f * k);
                break;

            case Glyph.Chat:
                // rounded speech bubble with a tail
                RectangleF box = new RectangleF(cx - 9f * k, cy - 7.5f * k, 18f * k, 12.5f * k);
                // The tail's two top points lie on the bubble's bottom edge at cy + 5. Its tip
                // drops 3.5 units below that edge, at cy + 8.5.
                PointF[] tail =
                {
                    new PointF(cx - 4.5f * k, box.Bottom), new PointF(cx - 6f * k, cy + 8.5f * k),
                    new PointF(cx - 1f * k, box.Bottom),
                };
                using (GraphicsPath bubble = Theme.Rounded(box, 3.5f * k))
                    g.DrawPath(pen, bubble);
                // Filling the tail with the plate colour paints over the bubble outline where the
                // tail joins. DrawLines then strokes only the tail's two sides, so the join reads
                // as open.
                using (SolidBrush cut = new SolidBrush(FillColor())) g.FillPolygon(cut, tail);
                g.DrawLines(pen, tail);
                break;
        }
    }

    private Color FillColor()
    {
        if (!Enabled) return Theme.Hover;
        // Checked or pressed gives the solid accent, shifting to the hover shade only while
        // hovered and not pressed. Otherwise the soft wash is used, moved 18% toward the accent on
        // hover.
        if (_checked || _down) return _hover && !_down ? Theme.AccentHover : Theme.Accent;
        return _hover ? Mix(Theme.AccentSoft, Theme.Accent, 0.18f) : Theme.AccentSoft;
    }

    /// <summary>
    /// Blends each channel linearly: t = 0 gives a and 1 gives b. For example, 200 toward 100 at
    /// 0.18 gives 182. Alpha is not carried over, so the result is opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, float t) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
