/*
 * Draws a rounded button by hand. The mouse handlers record hover and press flags and invalidate.
 * OnPaint chooses fill, border and text colours from enabled state, Kind, Checked and those flags,
 * then draws the plate and centred text. With Toggle set, each click flips Checked, which repaints
 * and raises CheckedChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// Rounded flat button. Primary is filled with the accent colour; the rest are outlined surfaces
/// that step up a shade on hover, with ghost, neutral and danger variants.
/// </summary>
internal sealed class FlatButton : Button
{
    /// <summary>
    /// These flags are read only when choosing colours in OnPaint. Leaving the control clears both,
    /// so a press dragged outside does not stay lit.
    /// </summary>
    private bool _hover, _down, _checked;

    public ButtonKind Kind { get; set; }
    public bool Toggle { get; set; }

    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value returns early, so CheckedChanged fires only on a real
            // change.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The bool overload maps true to Primary and false to Ghost.
    /// </summary>
    public FlatButton(string text, bool primary) : this(text, primary ? ButtonKind.Primary : ButtonKind.Ghost) { }

    public FlatButton(string text, ButtonKind kind)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Text = text;
        Kind = kind;
        Font = Theme.Button;
        Cursor = Cursors.Hand;
        FlatStyle = FlatStyle.Flat;
        Height = 38;
    }

    protected override void OnClick(EventArgs e)
    {
        // Checked flips before base.OnClick raises Click, so Click handlers already see the new
        // state.
        if (Toggle) Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's colour lets the area outside the rounded corners blend into the
        // surrounding surface.
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Hover and press both count as lit. The chain checks disabled first, then Primary, then
        // Checked. A checked Primary button therefore still paints as Primary, and Checked
        // overrides the Danger and Neutral colours.
        bool lit = _hover || _down;
        Color fill, line, text;
        if (!Enabled)
        {
            fill = Kind == ButtonKind.Primary ? Theme.AccentDisabled : Theme.Card;
            line = Kind == ButtonKind.Primary ? fill : Theme.Border;
            text = Kind == ButtonKind.Primary ? Color.White : Theme.TextMuted;
        }
        else if (Kind == ButtonKind.Primary)
        {
            fill = lit ? Theme.AccentHover : Theme.Accent;
            line = fill;
            text = Color.White;
        }
        else if (Checked)
        {
            fill = Theme.AccentSoft;
            line = Theme.Accent;
            text = Theme.Accent;
        }
        else if (Kind == ButtonKind.Danger)
        {
            fill = lit ? Theme.DangerSoft : Theme.Card;
            line = lit ? Theme.Danger : Theme.Border;
            text = Theme.Danger;
        }
        else if (Kind == ButtonKind.Neutral)
        {
            fill = lit ? Theme.Hover : Theme.Card;
            line = lit ? Theme.BorderStrong : Theme.Border;
            text = Theme.Text;
        }
        else
        {
            // Ghost and any other kind land here, which uses the same colours as Neutral.
            fill = lit ? Theme.Hover : Theme.Card;
            line = lit ? Theme.BorderStrong : Theme.Border;
            text = Theme.Text;
        }

        using GraphicsPath shape = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6f * Theme.Scale(this));
        using SolidBrush brush = new SolidBrush(fill);
        using Pen edge = new Pen(line);
        g.FillPath(brush, shape);
        g.DrawPath(edge, shape);

        // EndEllipsis cuts text that is too wide and ends it with an ellipsis instead of clipping
        // it.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
