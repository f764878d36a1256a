/*
 * Adds a child control inside a TextBox that toggles UseSystemPasswordChar on click. It draws an
 * eye, struck through while the text is masked. Fit places it as a square at the box's right edge
 * and sends EM_SETMARGINS so the edit's text stops before it. Fit runs when the box's handle is
 * created, at construction if a handle already exists, and after each toggle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// Tiny eye button that sits at the right end of a password field, inside it. Toggles masking,
/// and reserves its space through the edit control's EM_SETMARGINS so the glyphs stop short of
/// it rather than running underneath.
/// </summary>
internal sealed class PasswordEye : Control
{
    private const int EM_SETMARGINS = 0x00D3;
    private const int EC_RIGHTMARGIN = 0x0002;

    private readonly TextBox _box;
    private bool _hover;

    public PasswordEye(TextBox box)
    {
        _box = box;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // It is not selectable and has no tab stop, so keyboard focus stays in the text box.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Hand;
        Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Parenting into the box puts the eye inside the field. The right anchor keeps it at the
        // edge as the box widens.
        box.Controls.Add(this);
        box.EnabledChanged += (s, e) => Invalidate();
        // Fit is hooked to handle creation because the margin message needs the box's window
        // handle.
        box.HandleCreated += (s, e) => Fit();
        if (box.IsHandleCreated) Fit();
    }

    public void Fit()
    {
        int inset = Theme.Px(2);
        // The square's side is the client height minus an inset at top and bottom.
        int size = _box.ClientSize.Height - inset * 2;
        SetBounds(_box.ClientSize.Width - size - inset, inset, size, size);
        // EC_RIGHTMARGIN in wParam selects the right margin, whose width goes in the high word of
        // lParam. The margin covers the square plus both insets. For example, client height 24 and
        // inset 2 give size 20 and a 24-pixel margin.
        if (_box.IsHandleCreated) SendMessage(_box.Handle, EM_SETMARGINS, (IntPtr)EC_RIGHTMARGIN, (IntPtr)((size + inset * 2) << 16));
    }

    protected override void OnClick(EventArgs e)
    {
        if (!_box.Enabled) return;
        _box.UseSystemPasswordChar = !_box.UseSystemPasswordChar;
        // Fit repeats the placement and the margin after the masking change.
        Fit();
        _box.Focus();
        // The caret goes to the end of the text once focus is back in the box.
        _box.SelectionStart = _box.TextLength;
        Invalidate();
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The background matches the box face, so the eye blends into the field.
        g.Clear(_box.Enabled ? _box.BackColor : Theme.FieldDisabled);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color ink = !_box.Enabled ? Theme.Border : _hover ? Theme.Accent : Theme.TextMuted;
        float k = Theme.Factor;
        float cx = Width / 2f, cy = Height / 2f;
        float half = 7f * k, lid = 4.2f * k;
        using Pen line = new Pen(ink, 1.3f * k);
        using GraphicsPath lids = new GraphicsPath();
        // Two Béziers run corner to corner, the upper lid and then the lower. Their control points
        // sit 1.6 × lid above and below the centre line.
        lids.AddBezier(cx - half, cy, cx - half / 2, cy - lid * 1.6f, cx + half / 2, cy - lid * 1.6f, cx + half, cy);
        lids.AddBezier(cx + half, cy, cx + half / 2, cy + lid * 1.6f, cx - half / 2, cy + lid * 1.6f, cx - half, cy);
        g.DrawPath(line, lids);
        float pupil = 2f * k;
        g.DrawEllipse(line, cx - pupil, cy - pupil, pupil * 2, pupil * 2);
        // While masked, a slash runs from lower left to upper right across the eye.
        if (_box.UseSystemPasswordChar)
            g.DrawLine(line, cx - half + k, cy + half - k, cx + half - k, cy - half + k);
    }

    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
