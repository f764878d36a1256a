/*
 * Hosts one remote viewer session as a WinForms tab. It builds a toolbar, a scrolling video
 * canvas, a floating chat box, a log pane and two banners, then sends canvas input to the session
 * and routes session events back into those controls. Most session events are moved onto the UI
 * thread through BeginInvokeSafe; Frame, Clipboard and Files.Offered are handled directly. Callers
 * construct the view, call Start, then Activate or Deactivate as the tab gains or loses focus.
 * Disconnect, Dispose or a remote close ends the session, and the _closed flag makes that shutdown
 * path run once whichever happens first. Local clipboard changes are forwarded only while the tab
 * is active.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RaldeVia.Protocol;

namespace RaldeVia
{
    /// <summary>
    /// Вкладка одного удалённого сеанса: панель, поле видео и сам сеанс ViewerSession.
    /// </summary>
    internal sealed class SessionView : UserControl
    {
        private readonly ViewerSession _session;
        private readonly ClipboardMonitor _clipboard;
        /// <summary>
        /// Byte count and TickCount from the previous UpdateNet sample; the next sample's rate is
        /// measured against them.
        /// </summary>
        private long _netBytes;
        private int _netAt;
        /// <summary>
        /// Smoothed incoming rate in bytes per second, published as Net.Rate.
        /// </summary>
        private double _netRate;

        /// <summary>
        /// Docked to fill in fit mode; in 100% mode it is sized to the remote resolution so _scroll
        /// shows scroll bars.
        /// </summary>
        private readonly RemoteCanvas _canvas = new RemoteCanvas();
        private readonly Panel _scroll = new Panel {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(32, 32, 36) };
        /// <summary>
        /// Stays hidden until FillMonitors receives more than one monitor.
        /// </summary>
        private readonly ComboBox _monitors = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.System,
            Width = 210, Margin = new Padding(0, 12, 10, 0), Visible = false };
        private readonly IconButton _fit = Tool(Glyph.Fit, "Вписать");
        private readonly IconButton _cad = Tool(Glyph.Keyboard, "Ctrl+Alt+Del");
        private readonly StatusPill _service = new StatusPill { Margin = new Padding(4, 13, 10, 0), Visible = false };
        private readonly ToolTip _tips = new ToolTip();
        private readonly IconButton _logButton = Tool(Glyph.Log, "Журнал");
        private readonly Panel _logPanel = new Panel { Dock = DockStyle.Bottom, Height = 180, Visible = false,
            BackColor = Theme.Border, Padding = new Padding(0, 1, 0, 0) };
        private readonly TextBox _log = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            WordWrap = true, BorderStyle = BorderStyle.None, BackColor = Theme.Card,
            ForeColor = Theme.Text, Font = new Font("Consolas", 9F) };
        private bool _gotLog;
        private readonly IconButton _chatButton = Tool(Glyph.Chat, "Чат");
        private readonly Panel _chatSide = new Panel { Size = new Size(280, 360), Visible = false,
            BackColor = Theme.Border, Padding = new Padding(1) };
        /// <summary>
        /// Unscaled design size of the chat box; PlaceChat scales it through Theme.Px.
        /// </summary>
        private readonly Size _chatSize = new Size(280, 360);
        private readonly ChatPanel _chat = new ChatPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 12) };
        private readonly Panel _transferBar = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Theme.AccentSoft, Visible = false };
        private readonly Label _transfer = new Label {
            Dock = DockStyle.Fill, ForeColor = Theme.Accent,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
        /// <summary>
        /// Hides the transfer bar six seconds after a message without a percent sign.
        /// </summary>
        private readonly Timer _transferHide = new Timer { Interval = 6000 };
        private readonly Label _link = new Label { Dock = DockStyle.Top, Height = 26, Visible = false,
            BackColor = Theme.WarningSoft, ForeColor = Theme.Warning,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0), Text = "Связь прервалась, переподключаемся…" };
        /// <summary>
        /// The first tick comes after 3 s, and the Tick handler then raises the interval to 30 s.
        /// </summary>
        private readonly Timer _thumbTimer = new Timer { Interval = 3000 };
        private readonly Timer _netTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Kept in a field so Cleanup can unsubscribe the same delegate from the clipboard monitor.
        /// </summary>
        private readonly Action<ClipData> _onLocalClip;
        /// <summary>
        /// Set while FillMonitors rebuilds the list, so the index changes it makes do not send
        /// SelectMonitor to the host.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Set by whichever shutdown path runs first: Disconnect or the session's Closed event.
        /// </summary>
        private bool _closed;

        /// <summary>Качество связи для строки состояния окна.</summary>
        public readonly NetQuality Net = new NetQuality();

        /// <summary>Сеанс оборвался сам, а не по команде этой вкладки.</summary>
        public event Action<SessionView, string> RemoteClosed;
        /// <summary>
        /// Raised on the UI thread for each incoming chat message.
        /// </summary>
        public event Action<SessionView> ChatArrived;
        /// <summary>Сообщение чата пришло, пока вкладка была не активна.</summary>
        public bool ChatUnread { get; private set; }
        /// <summary>
        /// Raised once per second after Net has been refreshed.
        /// </summary>
        public event Action<SessionView> NetChanged;

        public ViewerSession Session { get { return _session; } }
        public bool IsActive { get; private set; }
        public string Title { get { return Wire.FormatId(_session.TargetId) + " — " + _session.HostName; } }

        public SessionView(ViewerSession session, ClipboardMonitor clipboard)
        {
            _session = session;
            _clipboard = clipboard;
            Dock = DockStyle.Fill;
            BackColor = Theme.Card;
            Font = Theme.Base;
            _fit.Toggle = true;
            _fit.Checked = true;
            new ToolTip().SetToolTip(_monitors, "Какой монитор удалённого компьютера показывать");
            _tips.SetToolTip(_fit, "По размеру окна (выключить — 100%, с прокруткой)");

            var tools = new FlowLayoutPanel {
                Dock = DockStyle.Left, AutoSize = true, WrapContents = false,
                Padding = new Padding(12, 0, 0, 0), BackColor = Theme.Card };
            tools.Controls.Add(_monitors);
            tools.Controls.Add(_fit);
            tools.Controls.Add(_cad);
            tools.Controls.Add(_chatButton);
            tools.Controls.Add(_service);

            _chatButton.Toggle = true;
            // Closing the chat returns focus to the canvas, because HandleKey forwards keys only
            // while the canvas is focused.
            _chatButton.CheckedChanged += (s, e) => {
                PlaceChat();   // при первом открытии размер области ещё не известен
                _chatSide.Visible = _chatButton.Checked;
                if (_chatButton.Checked) _chat.FocusInput();
                else _canvas.Focus();
            };
            _tips.SetToolTip(_chatButton, "Чат с пользователем удалённого компьютера (у него он появится после вашего первого сообщения)");

            var head = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Theme.Card };
            var hide = new Label { Dock = DockStyle.Right, Width = 32, Text = "×",
                Font = new Font("Segoe UI", 12F), ForeColor = Theme.TextMuted,
                TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            // Unchecking the button also runs its CheckedChanged handler, which hides the chat box
            // and refocuses the canvas.
            hide.Click += (s, e) => _chatButton.Checked = false;
            _tips.SetToolTip(hide, "Скрыть чат (переписка сохранится)");
            head.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "ЧАТ С КЛИЕНТОМ",
                Font = Theme.Caption, ForeColor = Theme.TextMuted,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) });
            head.Controls.Add(hide);
            _chatSide.Controls.Add(_chat);
            _chatSide.Controls.Add(head);
            _chat.Send += text => _session.SendChat(text);

            _logButton.Toggle = true;
            _logButton.CheckedChanged += (s, e) => _logPanel.Visible = _logButton.Checked;
            _tips.SetToolTip(_logButton, "Журнал удалённого компьютера: окно UAC, служба, захват экрана, ввод");
            _logPanel.Controls.Add(_log);
            _log.Text = "Журнал удалённого компьютера появится здесь (нужен RaldeVia этой же версии на той стороне).";
            _tips.SetToolTip(_cad, "Ctrl+Alt+Del (через службу RaldeVia на удалённом компьютере)");
            // Focus goes back to the canvas after the click, so later keystrokes reach the remote
            // side again.
            _cad.Click += (s, e) => { _session.CtrlAltDel(); _canvas.Focus(); };

            _netTimer.Tick += (s, e) => UpdateNet();

            var panel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Theme.Card };
            panel.Controls.Add(tools);
            var rightPanel = new FlowLayoutPanel {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
                Padding = new Padding(0, 0, 4, 0), BackColor = Theme.Card };
            rightPanel.Controls.Add(_logButton);
            panel.Controls.Add(rightPanel);
            panel.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border });

            _transferBar.Controls.Add(_transfer);
            _canvas.Dock = DockStyle.Fill;
            _scroll.Controls.Add(_canvas);
            // Docked controls are laid out from the last added to the first. The toolbar panel
            // takes the top edge, the link banner and transfer bar stack under it, the log pane
            // takes the bottom, and _scroll fills the rest.
            Controls.Add(_scroll);
            Controls.Add(_logPanel);
            Controls.Add(_transferBar);
            Controls.Add(_link);
            Controls.Add(panel);
            // The chat box is not docked; BringToFront keeps it floating above the video.
            Controls.Add(_chatSide);
            _chatSide.BringToFront();
            // Re-anchors the chat box to the bottom-right of the video area whenever that area
            // moves or resizes.
            _scroll.SizeChanged += (s, e) => PlaceChat();
            _scroll.LocationChanged += (s, e) => PlaceChat();

            _fit.CheckedChanged += (s, e) => ApplyScaleMode();
            _monitors.SelectedIndexChanged += (s, e) =>
            {
                if (_filling || _monitors.SelectedIndex < 0) return;
                int i = _monitors.SelectedIndex;
                // With two or more monitors the last item is "Все мониторы" and is sent as -1. For
                // example, with 2 monitors the items are 0, 1 and 2, and index 2 sends -1. With
                // one monitor there is a single item, so the Count > 2 test stops index 0 from
                // becoming -1.
                _session.SelectMonitor(i == _monitors.Items.Count - 1 && _monitors.Items.Count > 2 ? -1 : i);
                _canvas.Focus();
            };

            _canvas.RemoteMouseMove += (x, y) => {
                _session.MouseMove(x, y);
                // The view scrolls only in 100% mode, because in fit mode the whole remote screen
                // is already visible.
                if (!_canvas.FitToWindow) AutoScrollToCursor();
            };
            _canvas.RemoteMouseButton += _session.MouseButton;
            _canvas.RemoteWheel += _session.Wheel;
            // A new remote resolution re-applies the scale mode, so in 100% mode the canvas is
            // resized to the new remote size.
            _canvas.RemoteSizeChanged += ApplyScaleMode;
            _canvas.RemoteFileDrop += (files, x, y) => {
                // The remote pointer is moved to the drop point first, and the same coordinates go
                // with the file offer.
                _session.MouseMove(x, y);
                // PurposeDrop marks a drag-and-drop; PurposeClipboard is used for files copied to the
                // clipboard, and only those offers are turned into a virtual clipboard on the
                // receiving side.
                _session.Files.Send(files, FileTransfer.PurposeDrop, x, y);
            };
            _transferHide.Tick += (s, e) => { _transferHide.Stop(); _transfer.Text = ""; _transferBar.Visible = false; };
            // After the first run every snapshot comes 30 s apart.
            _thumbTimer.Tick += (s, e) => { _thumbTimer.Interval = 30000; SaveThumbnail(); };

            _session.Files.Progress += text => BeginInvokeSafe(delegate {
                ShowTransfer(text, false);
            });
            _session.Files.Result += (ok, text) => BeginInvokeSafe(delegate {
                ShowTransfer(text, true);
            });
            _session.Files.Offered += inc => {
                // Only clipboard file offers (PurposeClipboard) are placed on the local clipboard; other
                // offers are left to the file transfer itself.
                if (inc.Purpose == FileTransfer.PurposeClipboard)
                    HostSession.SetVirtualClipboard(_session.Files, inc, _clipboard);
            };
            // Frames go straight to the canvas without BeginInvokeSafe.
            _session.Frame += _canvas.ApplyFrame;
            _session.CursorShape += id => BeginInvokeSafe(delegate { _canvas.Cursor = CursorShapes.ToCursor(id); });
            _session.MonitorList += (list, primary) => BeginInvokeSafe(delegate { FillMonitors(list, primary); });
            _session.ServiceStatus += state => BeginInvokeSafe(delegate { ShowService(state); });
            _session.HostLog += line => BeginInvokeSafe(delegate { AppendLog(line); });
            // Remote clipboard content is handed to the monitor's PostWrite, not written here.
            _session.Clipboard += data => { _clipboard.PostWrite(data); };
            // An incoming message opens the chat box, marks the tab unread when it is inactive,
            // then notifies listeners.
            _session.Chat += text => BeginInvokeSafe(delegate {
                _chat.Add("Клиент", text, false);
                if (!_chatButton.Checked) _chatButton.Checked = true;
                if (!IsActive) ChatUnread = true;
                if (ChatArrived != null) ChatArrived(this);
            });
            // UpdateNet reports this banner's visibility as Net.Lost.
            _session.Reconnecting += () => BeginInvokeSafe(delegate { _link.Visible = true; });
            _session.Reconnected += () => BeginInvokeSafe(delegate { _link.Visible = false; });
            _session.Closed += reason => BeginInvokeSafe(delegate {
                // After a local Disconnect this returns early, so RemoteClosed is raised only when
                // the session ended on its own first.
                if (_closed) return;
                _closed = true;
                Cleanup();
                if (RemoteClosed != null) RemoteClosed(this, reason);
            });

            _onLocalClip = data => {
                if (!IsActive) return;
                // Copied files go as a clipboard file offer at (0, 0); all other content goes
                // through SendClipboard.
                if (data.Files != null) _session.Files.Send(data.Files, FileTransfer.PurposeClipboard, 0, 0);
                else _session.SendClipboard(data);
            };
            _clipboard.Changed += _onLocalClip;
            Theme.StyleAll(this);
        }

        /// <summary>Запускает сеанс, таймер миниатюр и счётчик трафика для панели качества.</summary>
        public void Start()
        {
            RecentStore.Instance.Touch(_session.TargetId, _session.HostName);
            _session.Start();
            _thumbTimer.Start();
            // Starting the sample clock here makes the first UpdateNet measure from session start.
            _netAt = Environment.TickCount;
            _netTimer.Start();
        }

        private void UpdateNet()
        {
            long received = _session.ReceivedBytes;
            int t = Environment.TickCount;
            // Math.Max(1, …) avoids dividing by zero when two samples share a tick. Example: 500
            // 000 new bytes over 1000 ms gives 500 000 B/s, and with a previous smoothed value of
            // 100 000 the line below yields 300 000.
            double rate = (received - _netBytes) * 1000.0 / Math.Max(1, t - _netAt);
            _netBytes = received;
            _netAt = t;
            _netRate = _netRate * 0.5 + rate * 0.5;   // сглаживаем, иначе цифра прыгает каждую секунду
            Net.Rtt = _session.RoundTrip;
            Net.Rate = _netRate;
            Net.Lost = _link.Visible;
            var h = NetChanged;
            if (h != null) h(this);
        }

        private void SaveThumbnail()
        {
            // The snapshot bitmap is disposed after saving; when Snapshot returns null, nothing is
            // stored.
            using (var shot = _canvas.Snapshot(480))
                if (shot != null) RecentStore.Instance.SaveThumbnail(_session.TargetId, shot);
        }

        private void PlaceChat()
        {
            int pad = Theme.Px(12);
            var area = new Rectangle(_scroll.Location, _scroll.ClientSize);
            int w = Theme.Px(_chatSize.Width);
            // Не больше доступной области: иначе высота уйдёт в минус.
            int h = Math.Min(Theme.Px(_chatSize.Height), Math.Max(0, area.Height - pad * 2));
            _chatSide.SetBounds(area.Right - w - pad, area.Bottom - h - pad, w, h);
        }

        private void AppendLog(string line)
        {
            if (!_gotLog)
            {
                // Заглушку убираем только когда пришла настоящая запись — иначе со старой службой она бы осталась навсегда.
                _gotLog = true;
                _log.Clear();
            }
            // Once the log passes 200 000 characters, only the last 100 000 are kept, so the text
            // box cannot grow without bound.
            if (_log.TextLength > 200000) _log.Text = _log.Text.Substring(_log.TextLength - 100000);
            // Lines are joined with CRLF; the first line after the box empties gets no leading
            // break.
            _log.AppendText((_log.TextLength > 0 ? "\r\n" : "") + line);
        }

        /// <summary>Состояние службы RaldeVia на удалённом компьютере: без неё окна UAC и экран блокировки не видны,
        /// Ctrl+Alt+Del не работает.</summary>
        private void ShowService(ServiceState state)
        {
            bool ok = state == ServiceState.Running;
            _service.Set(SecureDesktop.Describe(state), ok);
            // The status pill is shown only when the service is not running.
            _service.Visible = !ok;
            _tips.SetToolTip(_service, ok
                ? "Окно UAC и экран блокировки на удалённом компьютере видно, их можно нажимать"
                : "Окно UAC и экран блокировки на удалённом компьютере не видно, Ctrl+Alt+Del не работает. Служба "
                  + "ставится сама при запуске RaldeVia — попросите клиента перезапустить свежую версию программы.");
            // Ctrl+Alt+Del is enabled only while the service runs, matching the tooltip's warning.
            _cad.Enabled = ok;
        }

        /// <summary>Вкладка стала видимой: отправляем хосту свой буфер обмена и отдаём фокус полю видео.</summary>
        public void Activate()
        {
            IsActive = true;
            ChatUnread = false;
            // Pushes the local clipboard to the host so it is current when the user switches to
            // this tab.
            PushClipboard();
            _canvas.Focus();
        }

        /// <summary>Вкладку убрали с глаз — в первую очередь сбросить удерживаемые клавиши: иначе останутся у хоста.</summary>
        public void Deactivate()
        {
            IsActive = false;
            _session.ReleaseAll();
        }

        /// <summary>Сбросить удерживаемые клавиши у хоста.</summary>
        public void ReleaseKeys() { _session.ReleaseAll(); }

        public bool HandleKey(int vk, int scan, bool extended, bool down)
        {
            // Returns false when the canvas lacks focus, leaving the key to the caller; true means
            // it was sent to the host.
            if (!_canvas.Focused) return false;
            _session.Key(vk, scan, extended, down);
            return true;
        }

        public void Disconnect()
        {
            if (_closed) return;
            _closed = true;
            Cleanup();
            // Held keys are released before disconnecting, so none stay pressed on the host.
            _session.ReleaseAll();
            _session.Disconnect();
        }

        private void Cleanup()
        {
            // Shared by both shutdown paths. It stops the timers, saves a final thumbnail and
            // removes the clipboard handler so the monitor no longer calls into this tab.
            _thumbTimer.Stop();
            _netTimer.Stop();
            SaveThumbnail();     // последний кадр — миниатюра для списка недавних
            IsActive = false;
            _clipboard.Changed -= _onLocalClip;
            _transferHide.Stop();
        }

        private static IconButton Tool(Glyph glyph, string text)
        {
            // Static because the toolbar fields are created in field initializers, before the
            // constructor runs.
            return new IconButton(glyph, text) { Margin = new Padding(0, 8, 8, 0) };
        }

        private void PushClipboard()
        {
            var data = _clipboard.Read();
            // On activation only non-empty content without files is pushed; files move only when
            // the local clipboard changes while active.
            if (data != null && !data.IsEmpty && data.Files == null)
                _session.SendClipboard(data);
        }

        private void ShowTransfer(string text, bool important)
        {
            // Example: null or "" hides the bar. A text with "%" stays until the next message. A
            // result that does not start with "Файлы" is shown in warning colours and hidden 6 s
            // later.
            _transferHide.Stop();
            _transfer.Text = text ?? "";
            _transferBar.Visible = !string.IsNullOrEmpty(text);
            // Прогресс не красим; итог, кроме сообщений «Файлы…», показываем как предупреждение.
            bool warn = important && text != null && !text.StartsWith("Файлы");
            _transfer.ForeColor = warn ? Theme.Warning : Theme.Accent;
            _transferBar.BackColor = warn ? Theme.WarningSoft : Theme.AccentSoft;
            // Прогресс (% внутри) не прячем: он сам обновляется и гаснет по концу передачи.
            if (text != null && !text.Contains("%")) _transferHide.Start();
        }

        /// <summary>Список мониторов хоста для переключения; при нескольких добавляется «Все мониторы».</summary>
        private void FillMonitors(Rectangle[] list, int primary)
        {
            // При переподключении хоста список приходит снова — не сбрасываем выбор в первое.
            int keep = _monitors.Items.Count == list.Length + (list.Length > 1 ? 1 : 0)
                ? _monitors.SelectedIndex : -1;
            // The old selection is kept only when the item count matches the new list. For
            // example, two monitors previously gave three items, and a fresh list of two keeps the
            // index. Otherwise the selection goes to the primary monitor if it is in range, else
            // to 0.
            _filling = true;
            _monitors.Items.Clear();
            for (int i = 0; i < list.Length; i++)
                _monitors.Items.Add(string.Format("{0}: {1}×{2}{3}", i + 1, list[i].Width, list[i].Height,
                    i == primary ? " (основной)" : ""));
            if (list.Length > 1) _monitors.Items.Add("Все мониторы");
            _monitors.SelectedIndex = keep >= 0 ? keep
                : (primary >= 0 && primary < list.Length ? primary : 0);
            _monitors.Visible = list.Length > 1;
            _filling = false;
        }

        /// <summary>Подстроить масштаб переключателем «Вписать»: вписывать в окно или показывать 100% с прокруткой.</summary>
        private void ApplyScaleMode()
        {
            // In 100% mode the canvas is undocked, placed at the origin and sized to RemoteSize,
            // so _scroll's AutoScroll provides scroll bars.
            _canvas.FitToWindow = _fit.Checked;
            if (_fit.Checked)
            {
                _canvas.Dock = DockStyle.Fill;
            }
            else
            {
                _canvas.Dock = DockStyle.None;
                _canvas.Location = Point.Empty;
                _canvas.Size = _canvas.RemoteSize;
            }
            _canvas.Focus();
        }

        /// <summary>В режиме 100% прокручиваем окно, если курсор у края видимой области.</summary>
        private void AutoScrollToCursor()
        {
            Point p = _scroll.PointToClient(Cursor.Position);
            // AutoScrollPosition reads back negative offsets, so they are negated here and set
            // back as positive values.
            var view = new Point(-_scroll.AutoScrollPosition.X, -_scroll.AutoScrollPosition.Y);
            Point before = view;
            const int margin = 40, step = 30;
            // When the cursor is within 40 px of an edge, the view moves 30 px that way per mouse
            // move. Example: a cursor 20 px from the left edge lowers view.X by 30.
            if (p.X < margin) view.X -= step;
            else if (p.X > _scroll.ClientSize.Width - margin) view.X += step;
            if (p.Y < margin) view.Y -= step;
            else if (p.Y > _scroll.ClientSize.Height - margin) view.Y += step;
            if (view != before) _scroll.AutoScrollPosition = view;
        }

        private void BeginInvokeSafe(Action a)
        {
            // Callbacks that arrive before the handle exists or after disposal are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            // The handle can be destroyed between the check and the call, which makes BeginInvoke
            // throw InvalidOperationException.
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disconnect is skipped by its _closed check when the session already ended
                // remotely.
                Disconnect();
                _transferHide.Dispose();
                _thumbTimer.Dispose();
                _netTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
