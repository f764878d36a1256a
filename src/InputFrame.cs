/*
 * Wraps a borderless TextBox in a panel that paints the field's face and border. Layout centres
 * the box vertically with equal side padding. Focus and enabled changes on the box repaint the
 * frame, so the border turns accent with a thicker pen while focused and muted while disabled.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// Rounded field that wraps a borderless TextBox and paints the border itself, so focus can shift
/// it to the accent colour.
/// </summary>
internal sealed class InputFrame : Panel
{
    public readonly TextBox Box;

    public InputFrame(TextBox box, int width, int height = 40)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Box = box;
        box.BorderStyle = BorderStyle.None;
        Size = new Size(width, height);
        // The box's margin moves to the frame, since the frame is what the surrounding layout
        // places.
        Margin = box.Margin;
        box.Margin = new Padding(0);
        Controls.Add(box);
        box.GotFocus += (s, e) => Invalidate();
        box.LostFocus += (s, e) => Invalidate();
        // The box's own colour switches here as well, so its text area matches the disabled face
        // painted around it.
        box.EnabledChanged += (s, e) => { Box.BackColor = Box.Enabled ? Theme.Card : Theme.FieldDisabled; Invalidate(); };
        Cursor = Cursors.IBeam;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicks on the padding around the box hand focus to it.
        Box.Focus();
        base.OnMouseDown(e);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int pad = Theme.Px(10);
        // The box keeps its own height and is centred vertically. It gets the frame's width minus
        // padding on both sides.
        Box.SetBounds(pad, (Height - Box.Height) / 2, Width - pad * 2, Box.Height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color face = Box.Enabled ? Box.BackColor : Theme.FieldDisabled;
        Color line = !Box.Enabled ? Theme.Border : Box.Focused ? Theme.Accent : Theme.BorderStrong;
        using GraphicsPath shape = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6f * Theme.Factor);
        using SolidBrush fill = new SolidBrush(face);
        using Pen edge = new Pen(line, Box.Focused ? 1.5f * Theme.Factor : 1f);
        g.FillPath(fill, shape);
        g.DrawPath(edge, shape);
    }
}
