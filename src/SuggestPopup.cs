using System;
using System.Drawing;
using System.Windows.Forms;

namespace RaldeVia
{
    // Поле ввода, которое оставляет себе клавиши подсказки: иначе форма обработала бы их раньше IdSuggest.
    internal sealed class SuggestTextBox : TextBox
    {
        public Func<Keys, bool> CaptureKey; // клавиши, которые забирает подсказка сама
        protected override bool IsInputKey(Keys keyData)
        {
            // The base check stays, so the box's usual input keys still work.
            return (CaptureKey != null && CaptureKey(keyData)) || base.IsInputKey(keyData);
        }
    }

    // Всплывающее окно подсказки: без рамки, наверху, и без активации — фокус всегда остаётся полю ввода.
    internal sealed class SuggestPopup : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080, WM_MOUSEACTIVATE = 0x21, MA_NOACTIVATE = 3;

        public readonly SuggestList List = new SuggestList { Dock = DockStyle.Fill };

        public SuggestPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Border; // рамка — фон самого окна, виден в отступе в 1 пиксель
            Padding = new Padding(1);
            Controls.Add(List);
            Theme.Track(this);
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW; // в alt-tab не попадает, фокус не трогает
                return p;
            }
        }
        protected override void WndProc(ref Message m)
        {
            // Refusing activation on a mouse click keeps focus in the text box, so its Leave
            // handler does not hide the popup mid-click.
            if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        public void ShowAt(Form owner, Point screen, int width)
        {
            if (Owner != owner) Owner = owner; // владелец — чтобы окно не всплывало поверх чужих окон
            // The list height plus the two 1-pixel padding edges that form the border.
            Bounds = new Rectangle(screen, new Size(width, List.PreferredHeight + 2)); // +2 — бордер
            if (!Visible) Show(owner);
        }
    }
}
