using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>Окно RaldeVia у хоста: подключённые операторы с кнопками действия и сворачиваемый чат.</summary>
    internal sealed class SessionBarForm : Form
    {
        /// <summary>
        /// These are design-time pixel sizes. The panels are scaled by Theme.Factor afterwards, and
        /// Theme.Px converts heights for Relayout.
        /// </summary>
        private const int RowHeight = 40, BarWidth = 278, ChatHeight = 340, ChatHeaderHeight = 34;
        private Panel _rows, _chatBox;
        private ChatPanel _chat;
        private LinkLabel _chatToggle;
        private bool _chatCollapsed;
        public event Action<string> ChatSend;
        private readonly ToolTip _tips = new ToolTip();
        // One font for every row: a rebuild disposes the labels but not their font.
        private readonly Font _nameFont = new Font("Segoe UI Semibold", 9.5f);

        public SessionBarForm()
        {
            Theme.Apply(this);
            BackColor = Theme.Card;
            Text = "RaldeVia";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        /// <summary>
        /// Each call rebuilds the whole row panel from scratch. Tooltips are cleared first so none
        /// keep pointing at disposed labels.
        /// </summary>
        public void SetRows(IList<Row> rows)
        {
            SuspendLayout();
            _tips.RemoveAll();
            if (_rows != null)
            {
                Controls.Remove(_rows);
                _rows.Dispose();
            }
            _rows = new Panel { BackColor = Theme.Card, Location = Point.Empty };
            _rows.Controls.Add(new LogoBox { Location = new Point(10, 10), Size = new Size(28, 28) });

            int y = 6;
            foreach (var r in rows)
            {
                var who = new Label
                {
                    Text = r.Name, Font = _nameFont,
                    AutoEllipsis = true, UseMnemonic = false, AutoSize = false,
                    Location = new Point(46, r.Note == null ? y + 10 : y + 2), Size = new Size(124, 20),
                };
                _tips.SetToolTip(who, r.Name);
                _rows.Controls.Add(who);
                if (r.Note != null)
                {
                    _rows.Controls.Add(new Label
                    {
                        Text = r.Note, ForeColor = Theme.TextMuted, AutoEllipsis = true,
                        AutoSize = false, Location = new Point(46, y + 20), Size = new Size(124, 18),
                    });
                }
                var btn = new FlatButton(r.Button, false) { Location = new Point(176, y + 6), Width = 92, Height = 28 };
                // The button is disabled at once so a double-click cannot run the action twice
                // before the rows are rebuilt.
                btn.Click += (s, e) => { btn.Enabled = false; r.Click(); };
                _rows.Controls.Add(btn);
                y += RowHeight;
            }
            _rows.Size = new Size(BarWidth, y + 6);
            // Scaling is skipped when the factor is within 1% of 1, so 100% DPI is left untouched.
            if (Math.Abs(Theme.Factor - 1f) > 0.01f) _rows.Scale(new SizeF(Theme.Factor, Theme.Factor));
            Controls.Add(_rows);
            ResumeLayout();
            Relayout();
        }

        public void ShowChat(string who, string text)
        {
            // The chat panel is created lazily on the first incoming message, and it re-expands
            // whenever a new message arrives.
            if (_chatBox == null) BuildChat();
            _chat.Add(who, text, false);
            SetCollapsed(false);
        }

        private void BuildChat()
        {
            _chatBox = new Panel { BackColor = Theme.Card, Size = new Size(BarWidth, ChatHeight) };
            var header = new Panel { Dock = DockStyle.Top, Height = ChatHeaderHeight, BackColor = Theme.Card };
            header.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border });
            header.Controls.Add(new Label
            { Text = "ЧАТ С ОПЕРАТОРОМ", Font = Theme.Caption, ForeColor = Theme.TextMuted,
              AutoSize = false, Location = new Point(12, 1), Size = new Size(170, 33), TextAlign = ContentAlignment.MiddleLeft });
            _chatToggle = new LinkLabel
            {
                Text = "Свернуть", AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover,
                LinkBehavior = LinkBehavior.HoverUnderline, Location = new Point(190, 9),
            };
            _chatToggle.LinkClicked += (s, e) => SetCollapsed(!_chatCollapsed);
            header.Controls.Add(_chatToggle);
            _chat = new ChatPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 12) };
            // A copy of the handler is taken so an unsubscribe between the null check and the call
            // cannot cause a null call.
            _chat.Send += (text) => { var h = ChatSend; if (h != null) h(text); };
            _chatBox.Controls.Add(_chat);
            // Added after the Fill chat so the Top-docked header takes precedence in docking
            // order.
            _chatBox.Controls.Add(header);
            if (Math.Abs(Theme.Factor - 1f) > 0.01f) _chatBox.Scale(new SizeF(Theme.Factor, Theme.Factor));
            Controls.Add(_chatBox);
        }

        private void SetCollapsed(bool collapsed)
        {
            _chatCollapsed = collapsed;
            _chatToggle.Text = collapsed ? "Развернуть" : "Свернуть";
            Relayout();
        }

        private void Relayout()
        {
            // Until the first SetRows there is nothing to size.
            if (_rows == null) return;
            int h = _rows.Height;
            if (_chatBox != null)
            {
                // When collapsed only the header height remains visible. The chat contents stay in
                // place underneath.
                _chatBox.SetBounds(0, h, _rows.Width, Theme.Px(_chatCollapsed ? ChatHeaderHeight : ChatHeight));
                h += _chatBox.Height;
            }
            ClientSize = new Size(_rows.Width, h);
            var area = Screen.PrimaryScreen.WorkingArea;
            // Pinned to the bottom-right of the primary screen's working area with a 12 px margin,
            // and repositioned on every resize.
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _tips.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The bar appears without taking focus away from whatever window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>Одна строка бейджа: имя оператора и кнопка действия.</summary>
        internal sealed class Row
        {
            public string Name;
            public string Note;              // поясняющая строка под именем, для оборванной связи
            public string Button;
            public Action Click;
        }
    }
}
