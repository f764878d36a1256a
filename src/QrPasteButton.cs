/*
 * Puts a small QR icon button inside the right end of a TextBox and keeps the box's text out from
 * under it. Clicking reads an image from the clipboard with QrCode.Grab, runs QrCode.Recognize on
 * a thread-pool task while the form shows a wait cursor, asks the user to confirm, then raises
 * Recognized. Fit must run again whenever the box gets a handle or changes size, which the
 * constructor arranges.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldeVia;

// Кнопка «вставить фото QR-кода» справа в поле ID. Справа в поле отведён отступ под кнопку, чтобы текст
// не заходил под неё. Фото берётся из буфера обмена.
internal sealed class QrPasteButton : Control
{
    /// <summary>
    /// EM_SETMARGINS with EC_RIGHTMARGIN in wParam changes only the right margin, and the margin
    /// width goes in the high word of lParam.
    /// </summary>
    private const int EM_SETMARGINS = 0x00D3;
    private const int EC_RIGHTMARGIN = 2;

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private readonly TextBox _box;
    private bool _hover;
    private bool _busy;

    public event Action<QrCode.Found>? Recognized;

    public QrPasteButton(TextBox box)
    {
        _box = box;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        // Not selectable, so a click leaves keyboard focus in the text box.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Hand;
        // As a child of the box, the button's bounds are in the box's client coordinates.
        box.Controls.Add(this);
        box.HandleCreated += (_, _) => Fit();
        box.Resize += (_, _) => Fit();
        // If the handle already exists, HandleCreated will not fire, so the first fit happens
        // here.
        if (box.IsHandleCreated) Fit();
    }

    public void Fit()
    {
        var size = _box.ClientSize.Height;
        SetBounds(_box.ClientSize.Width - size, 0, size, size);
        // Shifting by 16 puts the width in the high word. The right margin becomes the button's
        // side plus Theme.Px(4), which stops typed text from running under the button.
        if (_box.IsHandleCreated) SendMessage(_box.Handle, EM_SETMARGINS, EC_RIGHTMARGIN, (size + Theme.Px(4)) << 16);
    }

    protected override async void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // The _busy flag drops repeated clicks while a recognition is still awaited.
        if (_busy) return;
        var clip = QrCode.Grab();
        var form = FindForm();
        if (clip.Empty)
        {
            Tell(form, "В буфере обмена нет фото.\n\nСкопируйте фото окна RaldeVia, которое прислал клиент (в мессенджере: правой кнопкой по фото → «Копировать»), и нажмите эту кнопку снова.");
            return;
        }
        _busy = true;
        var cursor = form?.Cursor;
        if (form is not null) form.Cursor = Cursors.WaitCursor;
        QrCode.Found? found;
        // The finally block clears _busy and restores the saved cursor even if Recognize throws.
        // The form may have been disposed during the await.
        try { found = await Task.Run(() => QrCode.Recognize(clip)); }
        finally
        {
            _busy = false;
            if (form is not null && !form.IsDisposed) form.Cursor = cursor;
        }
        // The control may be disposed while the task runs. In that case no message or event
        // follows.
        if (IsDisposed) return;
        if (found is null)
        {
            Tell(form, "QR-код RaldeVia не найден.\n\nСфотографировать нужно окно RaldeVia целиком, чтобы QR-код был в кадре и не размыт. Если у клиента старая версия программы, QR-кода в окне нет — введите ID и пароль вручную.");
            return;
        }
        // Nothing happens unless the user answers Yes to connecting to the formatted ID.
        if (MessageBox.Show(form, $"Подключиться к компьютеру {Protocol.Wire.FormatId(found.Id)}?", "RaldeVia",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Recognized?.Invoke(found);
    }

    private static void Tell(Form? owner, string text) =>
        MessageBox.Show(owner, text, "RaldeVia", MessageBoxButtons.OK, MessageBoxIcon.Information);

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_box.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The _hover flag, set by the mouse enter and leave handlers, switches the icon between
        // the accent and muted colours.
        var color = _hover ? Theme.Accent : Theme.TextMuted;
        var f = Theme.Factor;
        // Значок QR-кода: три угловых глаза и блок данных в четвёртом углу.
        var size = 16 * f;
        var left = (Width - size) / 2;
        var top = (Height - size) / 2;
        var eye = 6 * f;
        var radius = 1.5f * f;
        using var pen = new Pen(color, 1.4f * f);
        using var fill = new SolidBrush(color);
        // There are three finder eyes at the top-left, top-right and bottom-left corners of the
        // 16-unit icon. Each is an outlined rounded square with a 2-unit dot at its centre.
        foreach (var corner in new[]
        {
            new PointF(left, top), new PointF(left + size - eye, top), new PointF(left, top + size - eye)
        })
        {
            using var path = Theme.Rounded(new RectangleF(corner.X, corner.Y, eye, eye), radius);
            g.DrawPath(pen, path);
            g.FillRectangle(fill, corner.X + eye / 2 - f, corner.Y + eye / 2 - f, 2 * f, 2 * f);
        }
        // The bottom-right data block is made of five modules, placed at the corners and the
        // centre of an eye-sized square.
        var module = 2.4f * f;
        var bx = left + size - eye;
        var by = top + size - eye;
        g.FillRectangle(fill, bx, by, module, module);
        g.FillRectangle(fill, bx + eye - module, by, module, module);
        g.FillRectangle(fill, bx + (eye - module) / 2, by + (eye - module) / 2, module, module);
        g.FillRectangle(fill, bx, by + eye - module, module, module);
        g.FillRectangle(fill, bx + eye - module, by + eye - module, module, module);
    }
}
