/*
 * Draws the QR code that encodes an ID and password pair, on a white rounded square sized to fit
 * the control. Set builds the module grid through QrCode.Payload and QrCode.Modules, shows or
 * hides the control to match, and requests a repaint. OnPaint then fits that grid into the smaller
 * side of the control, centred in the other direction.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeVia;

// Квадрат на карточке с QR-кодом, в котором закодированы ID и пароль для подключения.
internal sealed class QrBox : Control
{
    private bool[,]? _modules;

    public QrBox()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
    }

    public void Set(string? id, string? password)
    {
        // A grid is built only when id is non-null and password has at least one character.
        // Otherwise it is null, which hides the control and makes OnPaint stop after clearing.
        _modules = id is not null && password?.Length > 0 ? QrCode.Modules(QrCode.Payload(id, password)) : null;
        Visible = _modules is not null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Card);
        if (_modules is null) return;
        var n = _modules.GetLength(0);
        var side = Math.Min(Width, Height);
        var cell = side / (float)(n + 2);                   // тихая зона в одну ячейку с каждой стороны
        var left = (Width - side) / 2;
        var top = (Height - side) / 2;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var shape = Theme.Rounded(new RectangleF(left + 0.5f, top + 0.5f, side - 1.5f, side - 1.5f), 6 * Theme.Factor))
        using (var pen = new Pen(Theme.Border))
        {
            g.FillPath(Brushes.White, shape);
            g.DrawPath(pen, shape);
        }
        // Antialiasing is turned off after the rounded background so that the module rectangles
        // keep hard edges.
        g.SmoothingMode = SmoothingMode.None;
        // Edge rounds each cell boundary from its total distance rather than adding rounded
        // widths, so neighbouring modules share an edge with no gaps. For example, with cell 5.5,
        // module 0 spans 6..11 and module 1 spans 11..16, because 16.5 rounds to even.
        int Edge(int i) => (int)Math.Round((i + 1) * cell);
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                if (_modules[x, y])
                    g.FillRectangle(Brushes.Black, left + Edge(x), top + Edge(y), Edge(x + 1) - Edge(x), Edge(y + 1) - Edge(y));
    }
}
