using System;
using System.Linq;
using System.Windows.Forms;

namespace RaldeVia
{
    // Подсказка во всплывающем окне под полем ввода: совпадения появляются уже при первой букве.
    // Окно само не перехватывает клавиатуру — ввод текста остаётся в TextBox, выбор идёт отдельно.
    internal sealed class IdSuggest : IDisposable
    {
        private readonly TextBox _box;
        private readonly SuggestPopup _popup;
        private readonly OutsideClick _outside;
        private bool _suppress;

        public event Action<RecentEntry> Chosen;

        /// <summary>
        /// CaptureKey makes the box treat these keys as input keys, so they reach OnKeyDown. Return
        /// is taken only while a row is selected; otherwise the form keeps it, for example for its
        /// default button.
        /// </summary>
        public IdSuggest(SuggestTextBox box)
        {
            _box = box;
            _popup = new SuggestPopup();
            // до OnKeyDown: у TextBox его обычные клавиши съедаются раньше события
            // ещё в базовом IsInputKey, который зовётся до всей диспетчеризации клавиш
            box.CaptureKey = k => _popup.Visible && (k == Keys.Up || k == Keys.Down || k == Keys.Escape
                || (k == Keys.Return && _popup.List.Selected != null));
            _popup.List.Chosen += Choose;

            // _suppress stops Choose's own text assignment from rebuilding the list it just
            // closed.
            _box.TextChanged += delegate { if (!_suppress) Refresh(); };
            _box.Enter += delegate { Refresh(); };
            _box.Click += delegate { Refresh(); }; // фокус не уходит, если окно было закрыто Escape
            _box.Leave += delegate { _popup.Hide(); };
            // Clicks on the box, on an InputFrame that contains it, or on the popup and its
            // children do not close it.
            _outside = new OutsideClick(_box, c => c == _box || (c is InputFrame && c.Contains(_box)) || c == _popup
                || _popup.Contains(c), c => _popup.Hide());
            // The message filter is installed only while the popup is visible.
            _popup.VisibleChanged += delegate { _outside.Enabled = _popup.Visible; };
            _box.KeyDown += OnKeyDown;

            _box.HandleCreated += delegate { AttachToForm(); };
            if (_box.IsHandleCreated) AttachToForm();
        }

        private void AttachToForm()
        {
            var f = _box.FindForm();
            if (f == null) return;
            // окно крепится в экранных координатах и от движения/сворачивания формы отстаёт — прячем
            f.Move += delegate { _popup.Hide(); };
            f.Deactivate += delegate { _popup.Hide(); };
            f.FormClosed += delegate { _popup.Close(); };
        }

        public void Refresh()
        {
            if (!_box.Focused) { _popup.Hide(); return; } // обновления списка могут прийти, пока фокус уже ушёл
            var found = RecentStore.Instance.Search(_box.Text);
            // A single match whose ID equals the typed ID gives nothing to offer, so the popup is
            // hidden.
            if (found.Count == 0 || (found.Count == 1 && found[0].Id == Protocol.Wire.NormalizeId(_box.Text)))
            { _popup.Hide(); return; } // полный и уже выбранный ID — показывать нечего

            // At most six rows are shown.
            _popup.List.SetItems(found.Take(6).ToList());
            var owner = _box.FindForm();
            var at = _box.PointToScreen(new System.Drawing.Point(0, _box.Height + 2));
            _popup.ShowAt(owner, at, Math.Max(_box.Width, Theme.Px(380)));
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!_popup.Visible) return;
            switch (e.KeyCode)
            {
                case Keys.Down: _popup.List.MoveSelection(1); e.Handled = true; break;
                case Keys.Up: _popup.List.MoveSelection(-1); e.Handled = true; break;
                case Keys.Return:
                    if (_popup.List.Selected == null) break;
                    Choose(_popup.List.Selected);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.Escape: _popup.Hide(); e.Handled = e.SuppressKeyPress = true; break;
                case Keys.Delete: // курсор в конце — в тексте удалять нечего, удаляем из истории выбранную строку
                    // Delete removes a history entry only when the caret is at the end of the
                    // text; otherwise it deletes characters as usual.
                    if (_popup.List.Selected == null || _box.SelectionStart != _box.TextLength) break;
                    RecentStore.Instance.Remove(_popup.List.Selected.Id);
                    Refresh();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
            }
        }

        private void Choose(RecentEntry entry)
        {
            _popup.Hide();
            _suppress = true;
            _box.Text = Protocol.Wire.FormatId(entry.Id);
            _box.SelectionStart = _box.TextLength;
            _suppress = false;
            var h = Chosen;
            if (h != null) h(entry);
        }

        public void Dispose() { _popup.Close(); }
    }

    // Клик мимо заданных контролов: фильтр сообщений видит нажатия мыши во всех окнах приложения.
    internal sealed class OutsideClick : IMessageFilter
    {
        private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
        private const int WM_NCLBUTTONDOWN = 0x00A1, WM_NCRBUTTONDOWN = 0x00A4;

        private readonly Control _owner;
        private readonly Func<Control, bool> _inside;
        private readonly Action<Control> _outside;
        private bool _on;

        public OutsideClick(Control owner, Func<Control, bool> inside, Action<Control> outside)
        {
            _owner = owner;
            _inside = inside;
            _outside = outside;
        }

        public bool Enabled
        {
            get { return _on; }
            set
            {
                if (value == _on) return;
                _on = value;
                if (value) Application.AddMessageFilter(this); else Application.RemoveMessageFilter(this);
            }
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (!_on) return false;
            if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN && m.Msg != WM_MBUTTONDOWN
                && m.Msg != WM_NCLBUTTONDOWN && m.Msg != WM_NCRBUTTONDOWN) return false;

            // A handle that is not a WinForms control gives null, and that click counts as
            // outside.
            Control c = Control.FromHandle(m.HWnd);
            if (c != null && _inside(c)) return false;
            // обработчик вызывается после фильтра, а не внутри него; сообщение идёт дальше своим путём
            if (_owner.IsHandleCreated) _owner.BeginInvoke(new Action(() => { if (_on) _outside(c); }));
            return false;
        }
    }
}
