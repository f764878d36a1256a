using System;
using System.Drawing;
using System.Windows.Forms;

namespace RaldeVia;

/// <summary>
/// Chat body: a read-only list of "who: text" lines over an input field with a send button.
/// Enter or the button sends; empty text is not sent. The caller's Padding frames the contents.
/// </summary>
internal sealed class ChatPanel : Control
{
    private readonly TextBox _log = new TextBox
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
        BorderStyle = BorderStyle.None, TabStop = false,
    };
    private readonly TextBox _input = new TextBox { MaxLength = 4000 };
    private readonly InputFrame _frame;
    private readonly FlatButton _send = new FlatButton("Отправить", true);

    /// <summary>Текст, который пользователь отправил (уже показан в списке как свой).</summary>
    public event Action<string> Send;

    public ChatPanel()
    {
        _log.BackColor = Theme.Card;
        _log.ForeColor = Theme.Text;
        _input.BackColor = Theme.Card;
        _input.ForeColor = Theme.Text;
        _frame = new InputFrame(_input, 160, 36);
        // После рамки: смена шрифта уже вызывает OnLayout.
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.Base;
        // Enter is claimed as an input key, so a form's AcceptButton does not take it first.
        _input.PreviewKeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        _input.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None) return;
            e.SuppressKeyPress = true;   // без системного «дзынь»
            SendInput();
        };
        _send.Click += (s, e) => SendInput();
        Controls.Add(_log);
        Controls.Add(_frame);
        Controls.Add(_send);
    }

    /// <summary>Adds a line to the list; own lines are signed "Вы".</summary>
    public void Add(string who, string text, bool mine)
    {
        string line = (mine ? "Вы" : who) + ": " + text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        if (_log.TextLength > 0) line = Environment.NewLine + line;
        _log.AppendText(line);
        // AppendText scrolls only when the box has a handle; this also moves to the end otherwise.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    public void FocusInput() => _input.Focus();

    private void SendInput()
    {
        string text = _input.Text.Trim();
        if (text.Length == 0) return;
        _input.Clear();
        Add(null, text, true);
        Send?.Invoke(text);
        _input.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Поля — Padding вызывающего; высота строки ввода и зазоры — в масштабе экрана.
        Rectangle r = new Rectangle(Padding.Left, Padding.Top,
            Math.Max(0, Width - Padding.Horizontal), Math.Max(0, Height - Padding.Vertical));
        int h = Theme.Px(36), gap = Theme.Px(8);
        int w = TextRenderer.MeasureText(_send.Text, _send.Font).Width + Theme.Px(24);
        _send.SetBounds(r.Right - w, r.Bottom - h, w, h);
        _frame.SetBounds(r.Left, r.Bottom - h, Math.Max(0, _send.Left - gap - r.Left), h);
        _log.SetBounds(r.Left, r.Top + gap, r.Width, Math.Max(0, _frame.Top - gap * 2 - r.Top));
    }
}
