/*
 * Runs one operator session over its own relay stream, from login to end. RunAsync first runs
 * AuthAsync, then starts a capture thread that streams changed screen rectangles, a two-second
 * keep-alive timer and a receive loop. That loop's Dispatch injects mouse and keyboard input and
 * routes clipboard, chat and file packets. Input and capture share the selected monitor's bounds
 * and the _secure flag, which decides whether input goes through the service helper. When the loop
 * ends, held keys and buttons are released and the agent learns whether the link was lost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RaldeVia.Protocol;
using Timer = System.Threading.Timer;

namespace RaldeVia
{
    /// <summary>
    /// Один сеанс на стороне хоста: вход оператора, картинка экрана, ввод, чат, буфер обмена, файлы.
    /// </summary>
    internal sealed class HostSession
    {
        /// <summary>Билет возврата: по нему оператор возвращается после обрыва без пароля.</summary>
        internal sealed class TicketInfo
        {
            /// <summary>
            /// Id is 16 hex characters from 8 random bytes. Key is 32 random bytes used to check
            /// the returning operator's proof.
            /// </summary>
            public string Id;
            public byte[] Key;
            /// <summary>
            /// Set only when the owning session ends; Check ignores it while Owner is non-null.
            /// </summary>
            public DateTime Expires;
            public HostSession Owner;                  // живой сеанс; null — ждёт возврата
        }

        /// <summary>
        /// Quality is the JPEG level for live frames and RefineQuality for resending a resting
        /// picture. MaxInFlight is the number of frames allowed without FrameAck.
        /// </summary>
        private const int Quality = 70, RefineQuality = 90, MaxInFlight = 2;
        /// <summary>
        /// 4 MiB of queued outgoing bytes, beyond which the capture thread waits.
        /// </summary>
        private const long MaxQueued = 4 << 20;
        private const int DROPEFFECT_COPY = 1, DRAGDROP_S_DROP = 0x40100, DRAGDROP_S_CANCEL = 0x40101, DRAGDROP_S_USEDEFAULTCURSORS = 0x40102;

        private readonly HostAgent _agent;
        private readonly PacketStream _ps;
        /// <summary>
        /// _byViewer means the viewer sent Bye and _byHost means the host disconnected or replaced
        /// the session; with neither set the end counts as lost. _secure is written by the capture
        /// thread and read by Inject.
        /// </summary>
        private volatile bool _ended, _byViewer, _byHost, _secure;
        /// <summary>
        /// Index into Screen.AllScreens, or -1 for the whole virtual screen. It starts at the
        /// primary monitor.
        /// </summary>
        private volatile int _monitor = Array.IndexOf(Screen.AllScreens, Screen.PrimaryScreen);
        private Rectangle _bounds;                     // под _boundsLock: пишет поток захвата, читает ввод
        private readonly object _boundsLock = new object();
        /// <summary>
        /// The last injected absolute position; Inject checks the window under it.
        /// </summary>
        private Point _pointer;
        /// <summary>
        /// _inFlight counts frames sent but not yet acknowledged. _acked wakes the capture thread
        /// when one is acknowledged or the session ends.
        /// </summary>
        private int _inFlight;
        private readonly AutoResetEvent _acked = new AutoResetEvent(false);
        /// <summary>
        /// Maps each held virtual key to its scan code and extended flag, so ReleaseHeld can send a
        /// matching key-up.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<int, bool>> _keys = new Dictionary<int, KeyValuePair<int, bool>>();
        private readonly HashSet<int> _buttons = new HashSet<int>();
        /// <summary>
        /// The last logged capture state and input problem; a line is logged only when it changes.
        /// </summary>
        private string _captureState, _inputProblem;
        private ServiceState _service;

        public string ViewerName { get; private set; }
        /// <summary>Билет сеанса, с которого этот продолжен; null — новый вход.</summary>
        public string ResumedFrom { get; private set; }
        public TicketInfo Ticket { get; private set; }
        public FileTransfer Files { get; private set; }

        internal HostSession(HostAgent agent, PacketStream ps, string viewerName)
        {
            _agent = agent;
            _ps = ps;
            ViewerName = viewerName;
            Files = new FileTransfer(ps);
        }

        internal async Task RunAsync()
        {
            // A connection that fails login gets no ticket and is never passed to the agent.
            if (!await AuthAsync().ConfigureAwait(false)) { _ps.Dispose(); return; }
            _agent.Started(this);
            SendMonitors();
            _service = SecureDesktop.State();
            Send(Msg.ServiceStatus, w => w.Write((byte)_service));
            _agent.Clipboard.Changed += OnLocalClip;
            Files.Offered += OnOffered;
            new Thread(CaptureLoop) { IsBackground = true, Name = "capture" }.Start();
            int ticks = 0;
            using (new Timer(_ => KeepAlive(++ticks), null, 2000, 2000))
            {
                try
                {
                    // Dispatch returns false only on Bye. Any receive failure, such as the stream
                    // being disposed by KeepAlive, Replace or Disconnect, also ends the loop.
                    while (Dispatch(await _ps.ReceiveAsync(CancellationToken.None).ConfigureAwait(false))) { }
                }
                catch (Exception) { }
            }
            _ended = true;
            // Wakes a capture thread that is waiting on acknowledgements, so it sees _ended and
            // exits.
            _acked.Set();
            _ps.Dispose();
            _agent.Clipboard.Changed -= OnLocalClip;
            ReleaseHeld();
            Files.Dispose();
            // The session counts as lost only when neither side closed it on purpose.
            _agent.Ended(this, !_byViewer && !_byHost);
        }

        // До входа: пробный Echo, обмен ключами, вызов и ответ. false — оператор не вошёл.
        private async Task<bool> AuthAsync()
        {
            // Echo probes are answered any number of times. The first SecureHello derives channel
            // keys from the agreement and both public keys, and a nonce challenge follows.
            // AuthResponse is accepted only after the nonce exists; any other packet, including a
            // second SecureHello, ends login with false.
            var kx = new Crypto.KeyExchange();
            byte[] viewerPublic = null, nonce = null;
            while (true)
            {
                // The probe may wait while the operator types the password.
                var p = await _ps.ReceiveAsync(TimeSpan.FromMinutes(10)).ConfigureAwait(false);
                using (var r = p.Reader())
                {
                    if (p.Type == Msg.Echo)
                    {
                        using (var w = new PacketWriter(Msg.EchoReply)) { w.Write(r.ReadInt64()); await _ps.SendAsync(w.ToPacket()).ConfigureAwait(false); }
                    }
                    else if (p.Type == Msg.SecureHello && viewerPublic == null)
                    {
                        viewerPublic = r.ReadBlob();
                        var keys = Crypto.ChannelKeys(kx.Agree(viewerPublic), viewerPublic, kx.Public);
                        using (var w = new PacketWriter(Msg.SecureHello)) { w.WriteBytes(kx.Public); await _ps.SendAsync(w.ToPacket()).ConfigureAwait(false); }
                        // Our SecureHello reply goes out before encryption is switched on; the
                        // challenge after it is already encrypted.
                        _ps.EnableEncryption(keys[2], keys[3], keys[0], keys[1]);
                        nonce = Crypto.Random(32);
                        using (var w = new PacketWriter(Msg.AuthChallenge)) { w.WriteBytes(nonce); await _ps.SendAsync(w.ToPacket()).ConfigureAwait(false); }
                    }
                    else if (p.Type == Msg.AuthResponse && nonce != null)
                    {
                        var proof = r.ReadBlob();
                        ViewerName = r.ReadString();
                        string ticketId = r.ReadString();
                        TicketInfo resumed;
                        // The proof binds the nonce and both public keys, so Check can try each
                        // candidate key through this delegate.
                        string refused = _agent.Check(proof, ticketId, key => Crypto.Proof(key, nonce, viewerPublic, kx.Public), out resumed);
                        if (refused != null)
                        {
                            await _ps.SendAsync(RelayConnector.Result(Msg.AuthResult, false, refused)).ConfigureAwait(false);
                            return false;
                        }
                        if (resumed != null) ResumedFrom = resumed.Id;
                        // Every successful login, a return included, gets a fresh ticket; the one
                        // used to return was removed by Check.
                        Ticket = new TicketInfo { Id = BitConverter.ToString(Crypto.Random(8)).Replace("-", ""), Key = Crypto.Random(32), Owner = this };
                        using (var w = new PacketWriter(Msg.AuthResult))
                        {
                            w.Write(true);
                            w.Write("");
                            w.Write(Environment.MachineName);
                            w.Write(Ticket.Id);
                            w.WriteBytes(Ticket.Key);
                            await _ps.SendAsync(w.ToPacket()).ConfigureAwait(false);
                        }
                        return true;
                    }
                    else return false;
                }
            }
        }

        private bool Dispatch(Packet p)
        {
            using (var r = p.Reader())
                switch (p.Type)
                {
                    case Msg.Echo:
                        using (var w = new PacketWriter(Msg.EchoReply)) { w.Write(r.ReadInt64()); _ps.Post(w.ToPacket()); }
                        break;
                    case Msg.FrameAck:
                        // Each acknowledgement frees one of the MaxInFlight slots.
                        Interlocked.Decrement(ref _inFlight);
                        _acked.Set();
                        break;
                    case Msg.SelectMonitor:
                    {
                        int i = r.ReadInt32();
                        // -1 selects the virtual screen, and other out-of-range values are
                        // ignored. The capture thread picks up the change on its next pass.
                        if (i >= -1 && i < Screen.AllScreens.Length) _monitor = i;
                        break;
                    }
                    case Msg.MouseMove:
                        Mouse(Native.MOUSEEVENTF_MOVE, r.ReadInt32(), r.ReadInt32(), 0);
                        break;
                    case Msg.MouseButton:
                    {
                        int button = r.ReadByte();
                        bool down = r.ReadBoolean();
                        int x = r.ReadInt32(), y = r.ReadInt32();
                        // Unknown buttons are dropped before they are tracked. Buttons 3 and 4 are
                        // sent as X buttons with mouseData 1 and 2.
                        if (button > 4) break;
                        lock (_buttons) if (down) _buttons.Add(button); else _buttons.Remove(button);
                        Mouse(ButtonFlags(button, down), x, y, button == 3 ? 1 : button == 4 ? 2 : 0);
                        break;
                    }
                    case Msg.MouseWheel:
                    {
                        int delta = r.ReadInt32();
                        bool horizontal = r.ReadBoolean();
                        // A wheel event carries no position, so it is not mapped through the
                        // monitor bounds.
                        Inject(new Native.INPUT { type = Native.INPUT_MOUSE, u = new Native.InputUnion { mi = new Native.MOUSEINPUT {
                            mouseData = delta, dwFlags = horizontal ? Native.MOUSEEVENTF_HWHEEL : Native.MOUSEEVENTF_WHEEL } } });
                        break;
                    }
                    case Msg.Key:
                    {
                        int vk = r.ReadInt32(), scan = r.ReadInt32();
                        bool extended = r.ReadBoolean(), down = r.ReadBoolean();
                        // The key-down's scan code and extended flag are recorded so ReleaseHeld
                        // can send a matching key-up.
                        lock (_keys) if (down) _keys[vk] = new KeyValuePair<int, bool>(scan, extended); else _keys.Remove(vk);
                        Inject(KeyInput(vk, scan, extended, down));
                        break;
                    }
                    case Msg.ReleaseAll:
                        ReleaseHeld();
                        break;
                    case Msg.CtrlAltDel:
                        Log(SecureDesktop.Sas() ? "Ctrl+Alt+Del передано службе RaldeVia" : "Ctrl+Alt+Del не передано: служба RaldeVia не отвечает");
                        break;
                    case Msg.Clipboard:
                        _agent.Clipboard.PostWrite(ViewerSession.ReadClip(r));
                        break;
                    case Msg.Chat:
                        _agent.Chat(this, r.ReadString());
                        break;
                    case Msg.Bye:
                        _byViewer = true;
                        return false;
                    case Msg.FileStart: case Msg.FileData: case Msg.FileEnd: case Msg.FileCancel:
                    case Msg.FileResult: case Msg.FileFetch: case Msg.FileAck:
                        Files.Handle(p);
                        break;
                }
            return true;
        }

        // Каждые 2 с: KeepAlive; тишина дольше 15 с — обрыв; раз в 10 с — состояние службы.
        private void KeepAlive(int tick)
        {
            // 15 s of silence disposes the stream, which ends the receive loop in RunAsync. Every
            // fifth tick (10 s) the service state is compared with the last one sent.
            if (_ps.IdleMilliseconds > 15000) { _ps.Dispose(); return; }
            _ps.Post(PacketWriter.Empty(Msg.KeepAlive));
            if (tick % 5 != 0) return;
            var state = SecureDesktop.State();
            if (state == _service) return;
            _service = state;
            Send(Msg.ServiceStatus, w => w.Write((byte)state));
            Log("Служба RaldeVia: " + SecureDesktop.Describe(state));
        }

        #region screen

        private void CaptureLoop()
        {
            ScreenCapturer cap = null;
            // shown starts at int.MinValue so the first pass always creates a capturer.
            int shown = int.MinValue, cursor = -1;
            var quiet = Stopwatch.StartNew();
            try
            {
                while (!_ended)
                {
                    if (cap == null || shown != _monitor)
                    {
                        if (cap != null) cap.Dispose();
                        shown = _monitor;
                        // The index is clamped in case monitors were removed after it was
                        // selected.
                        var bounds = shown < 0 ? SystemInformation.VirtualScreen : Screen.AllScreens[Math.Min(shown, Screen.AllScreens.Length - 1)].Bounds;
                        // The bounds are published before the new capturer exists, so input maps
                        // onto the monitor about to be shown.
                        lock (_boundsLock) _bounds = bounds;
                        cap = new ScreenCapturer(bounds);
                    }
                    // Pacing: at most two frames unacknowledged, and nothing while the link is backed up.
                    if (Volatile.Read(ref _inFlight) >= MaxInFlight || _ps.QueuedBytes > MaxQueued) { _acked.WaitOne(100); continue; }
                    // null means the normal desktop could not be captured, and the loop falls back
                    // to the service helper.
                    var rects = cap.Capture(false, Quality);
                    bool secure = false;
                    if (rects != null) CaptureState("Захват экрана: рабочий стол " + cap.Width + "×" + cap.Height);
                    else
                    {
                        int w, h;
                        var pixels = SecureDesktop.Capture(cap.Bounds, out w, out h);
                        // Helper pixels are used only when they match the capturer's size exactly;
                        // otherwise a placeholder is shown.
                        if (pixels != null && w == cap.Width && h == cap.Height)
                        {
                            secure = true;
                            rects = cap.CaptureFrom(pixels, false, Quality);
                            CaptureState("Захват экрана: защищённый рабочий стол через службу RaldeVia");
                        }
                        else
                        {
                            rects = cap.CapturePlaceholder("Экран сейчас недоступен",
                                "Открыто окно UAC или экран блокировки, а служба RaldeVia не отвечает.", false, Quality);
                            CaptureState("Захват экрана не удался: показана заглушка");
                        }
                    }
                    _secure = secure;
                    // A resting picture gets its JPEG blocks sent again in better quality.
                    if (rects.Count == 0 && cap.HasLossy && quiet.ElapsedMilliseconds > 700) rects = cap.Refine(RefineQuality);
                    if (rects.Count > 0)
                    {
                        SendFrame(cap, rects);
                        quiet.Restart();
                    }
                    cursor = SendCursor(cursor);
                    // Limits the loop to about 25 passes per second.
                    Thread.Sleep(40);
                }
            }
            catch (Exception ex) { Log("Захват экрана остановлен: " + ex.Message); }
            finally { if (cap != null) cap.Dispose(); }
        }

        private void SendFrame(ScreenCapturer cap, List<EncodedRect> rects)
        {
            // Estimated buffer size: 12 bytes of header, then each rectangle's data plus a margin
            // for its coordinates, codec and length.
            int size = 16;
            foreach (var r in rects) size += r.Data.Length + 24;
            using (var w = new PacketWriter(Msg.FrameUpdate, size))
            {
                w.Write(cap.Width);
                w.Write(cap.Height);
                w.Write(rects.Count);
                foreach (var r in rects)
                {
                    w.Write(r.X); w.Write(r.Y); w.Write(r.W); w.Write(r.H);
                    w.Write(r.Codec);
                    w.WriteBytes(r.Data);
                }
                // Counted before posting, so a fast acknowledgement cannot push the counter below
                // zero.
                Interlocked.Increment(ref _inFlight);
                _ps.PostBulk(w.ToPacket());
            }
        }

        private int SendCursor(int last)
        {
            var info = new Native.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO)) };
            if (!Native.GetCursorInfo(ref info)) return last;
            int id = CursorShapes.FromHandle(info.hCursor);
            // The shape id is sent only when it changes; on a GetCursorInfo failure the last id is
            // kept.
            if (id != last) Send(Msg.CursorShape, w => w.Write(id));
            return id;
        }

        private void SendMonitors()
        {
            var screens = Screen.AllScreens;
            Send(Msg.MonitorList, w =>
            {
                w.Write(screens.Length);
                foreach (var s in screens) { w.Write(s.Bounds.X); w.Write(s.Bounds.Y); w.Write(s.Bounds.Width); w.Write(s.Bounds.Height); }
                // The primary monitor's index follows the list, so the viewer can mark it.
                w.Write(Array.IndexOf(screens, Screen.PrimaryScreen));
            });
        }

        private void CaptureState(string state)
        {
            if (state == _captureState) return;
            _captureState = state;
            Log(state);
        }
        #endregion

        #region input

        private static uint ButtonFlags(int button, bool down)
        {
            switch (button)
            {
                case 0: return down ? Native.MOUSEEVENTF_LEFTDOWN : Native.MOUSEEVENTF_LEFTUP;
                case 1: return down ? Native.MOUSEEVENTF_RIGHTDOWN : Native.MOUSEEVENTF_RIGHTUP;
                case 2: return down ? Native.MOUSEEVENTF_MIDDLEDOWN : Native.MOUSEEVENTF_MIDDLEUP;
                default: return down ? Native.MOUSEEVENTF_XDOWN : Native.MOUSEEVENTF_XUP;
            }
        }

        // Координаты снимка → абсолютные 0..65535 по всему виртуальному экрану.
        private void Mouse(uint flags, int x, int y, int data)
        {
            // Viewer coordinates are relative to the captured area. For a virtual screen at 0,0 of
            // 3840×1080 and a pointer at x 1920, dx is 1920×65535/3839 = 32776.
            Rectangle b;
            lock (_boundsLock) b = _bounds;
            var vs = SystemInformation.VirtualScreen;
            _pointer = new Point(b.X + x, b.Y + y);
            Inject(new Native.INPUT { type = Native.INPUT_MOUSE, u = new Native.InputUnion { mi = new Native.MOUSEINPUT
            {
                dx = (_pointer.X - vs.X) * 65535 / Math.Max(1, vs.Width - 1),
                dy = (_pointer.Y - vs.Y) * 65535 / Math.Max(1, vs.Height - 1),
                mouseData = data,
                dwFlags = flags | Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK,
            } } });
        }

        private static Native.INPUT KeyInput(int vk, int scan, bool extended, bool down)
        {
            return new Native.INPUT { type = Native.INPUT_KEYBOARD, u = new Native.InputUnion { ki = new Native.KEYBDINPUT
            {
                wVk = (ushort)vk, wScan = (ushort)scan,
                dwFlags = (extended ? Native.KEYEVENTF_EXTENDEDKEY : 0) | (down ? 0 : Native.KEYEVENTF_KEYUP),
            } } };
        }

        /// <summary>
        /// Ввод в окно с более высоким уровнем целостности (или на защищённый рабочий стол) идёт через
        /// службу: SendInput from this process would be dropped there.
        /// </summary>
        private void Inject(params Native.INPUT[] inputs)
        {
            // The target window's integrity level is checked at the last injected pointer
            // position, not the position of this event.
            bool helper = _secure || WindowIntegrity.Of(Native.WindowFromPoint(new Native.POINT { X = _pointer.X, Y = _pointer.Y })) > WindowIntegrity.Own;
            bool ok = helper ? SecureDesktop.Input(inputs) : Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Native.INPUT))) == inputs.Length;
            string problem = ok ? null : helper ? "Ввод в окно с правами администратора не прошёл: служба RaldeVia не отвечает" : "Ввод не прошёл: Windows отклонила SendInput";
            // Only changes are logged, so after a failure a success clears the problem without a
            // log line.
            if (problem == _inputProblem) return;
            _inputProblem = problem;
            if (problem != null) Log(problem);
        }

        // Отпустить всё, что оператор держит нажатым: иначе клавиша «залипнет» у хоста.
        private void ReleaseHeld()
        {
            // Key-ups and button-ups are sent together in one call and the tracking is cleared.
            var inputs = new List<Native.INPUT>();
            lock (_keys)
            {
                foreach (var k in _keys) inputs.Add(KeyInput(k.Key, k.Value.Key, k.Value.Value, false));
                _keys.Clear();
            }
            lock (_buttons)
            {
                foreach (int b in _buttons)
                    inputs.Add(new Native.INPUT { type = Native.INPUT_MOUSE, u = new Native.InputUnion { mi = new Native.MOUSEINPUT {
                        dwFlags = ButtonFlags(b, false), mouseData = b == 3 ? 1 : b == 4 ? 2 : 0 } } });
                _buttons.Clear();
            }
            if (inputs.Count > 0) Inject(inputs.ToArray());
        }
        #endregion

        #region clipboard and files

        private void OnLocalClip(ClipData data)
        {
            // Files copied on the host are offered through a file transfer; any other clipboard
            // content goes as one packet.
            if (data.Files != null) Files.Send(data.Files, FileTransfer.PurposeClipboard, 0, 0);
            else _ps.Post(ViewerSession.ClipPacket(data));
        }

        private void OnOffered(FileTransfer.Incoming inc)
        {
            if (inc.Purpose == FileTransfer.PurposeClipboard) SetVirtualClipboard(Files, inc, _agent.Clipboard);
            else Drop(inc);
        }

        /// <summary>
        /// Файлы с другого ПК — в буфер обмена виртуальными: содержимое забирается, только когда их
        /// вставят. Where OLE cannot take the object, the files are fetched at once and their real
        /// paths go on the clipboard when they are complete.
        /// </summary>
        public static void SetVirtualClipboard(FileTransfer files, FileTransfer.Incoming inc, ClipboardMonitor clipboard)
        {
            // On failure the files are downloaded at once, and only when they are complete are
            // their real paths written to the clipboard.
            OleThread.Run(() =>
            {
                try { OleThread.SetClipboard(new VirtualFiles(files, inc)); }
                catch (Exception) { FetchThen(files, inc, () => clipboard.PostWrite(new ClipData { Files = inc.TopPaths })); }
            });
        }

        // Брошенные на картинку файлы: перетаскивание тех же виртуальных файлов в окно под курсором.
        private void Drop(FileTransfer.Incoming inc)
        {
            OleThread.Run(() =>
            {
                int hr, effect = 0;
                // The drag runs on the OLE thread, and DoDragDrop blocks it until the drop is
                // finished.
                try { hr = DoDragDrop(new VirtualFiles(Files, inc), new DropAtCursor(), DROPEFFECT_COPY, out effect); }
                catch (Exception) { hr = -1; }
                // S_DROP with a non-zero effect means the window took the files. A refusal or
                // cancel is reported as not accepted, and any other result saves the files under
                // inc.Root.
                if (hr == DRAGDROP_S_DROP && effect != 0)
                    FetchThen(Files, inc, () => Files.SendResult(inc.Id, true, "Файлы переданы в окно на удалённом ПК"));
                else if (hr == DRAGDROP_S_DROP || hr == DRAGDROP_S_CANCEL)
                    Files.SendResult(inc.Id, false, "Окно на удалённом ПК не приняло файлы");
                else
                    FetchThen(Files, inc, () => Files.SendResult(inc.Id, true, "Файлы сохранены на удалённом ПК в папку " + inc.Root));
            });
        }

        private static void FetchThen(FileTransfer files, FileTransfer.Incoming inc, Action done)
        {
            Action<FileTransfer.Incoming> handler = null;
            // The handler compares by reference and removes itself, so done runs for this transfer
            // only.
            handler = x =>
            {
                if (x != inc) return;
                files.Completed -= handler;
                done();
            };
            // Subscribed before Fetch so a completion raised during Fetch is not missed.
            files.Completed += handler;
            files.Fetch(inc);
            // The target may have read everything during the drop already.
            if (inc.IsFinished) handler(inc);
        }

        [DllImport("ole32.dll")]
        private static extern int DoDragDrop(System.Runtime.InteropServices.ComTypes.IDataObject data, IDropSource source, int okEffects, out int effect);

        [ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDropSource
        {
            [PreserveSig] int QueryContinueDrag(int escapePressed, int keyState);
            [PreserveSig] int GiveFeedback(int effect);
        }

        /// <summary>Бросает сразу: курсор уже стоит там, куда оператор бросил файлы.</summary>
        internal sealed class DropAtCursor : IDropSource
        {
            /// <summary>
            /// Reporting a drop on the first query makes DoDragDrop drop at the current cursor
            /// position without waiting for a mouse button.
            /// </summary>
            public int QueryContinueDrag(int escapePressed, int keyState) { return DRAGDROP_S_DROP; }
            public int GiveFeedback(int effect) { return DRAGDROP_S_USEDEFAULTCURSORS; }
        }

        /// <summary>
        /// Виртуальные файлы для оболочки: FileGroupDescriptorW и FileContents по запросу (VirtualStream).
        /// Everything but the contents is served by an ordinary DataObject.
        /// </summary>
        internal sealed class VirtualFiles : System.Runtime.InteropServices.ComTypes.IDataObject
        {
            /// <summary>
            /// The clipboard format id for FileContents; GetData serves that format itself and
            /// passes every other format to the inner DataObject.
            /// </summary>
            private static readonly short Contents = (short)DataFormats.GetFormat("FileContents").Id;
            private readonly FileTransfer _files;
            private readonly FileTransfer.Incoming _inc;
            private readonly System.Runtime.InteropServices.ComTypes.IDataObject _inner;

            public VirtualFiles(FileTransfer files, FileTransfer.Incoming inc)
            {
                _files = files;
                _inc = inc;
                var d = new DataObject();
                d.SetData("FileGroupDescriptorW", Descriptor(inc));
                // An empty placeholder, so FileContents appears among the offered formats; the
                // real streams come from GetData.
                d.SetData("FileContents", new MemoryStream());
                // Asks the target to copy rather than move.
                d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(DROPEFFECT_COPY)));
                _inner = d;
            }

            // FILEGROUPDESCRIPTORW: count, then 592-byte FILEDESCRIPTORW records with size and name.
            private static MemoryStream Descriptor(FileTransfer.Incoming inc)
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write(inc.Entries.Count);
                foreach (var e in inc.Entries)
                {
                    w.Write(0x4 | 0x40 | 0x4000);              // FD_ATTRIBUTES | FD_FILESIZE | FD_PROGRESSUI
                    w.Write(new byte[32]);                     // clsid, sizel, pointl
                    w.Write(e.Dir ? 0x10 : 0x80);              // FILE_ATTRIBUTE_DIRECTORY / NORMAL
                    w.Write(new byte[24]);                     // три FILETIME
                    // The 64-bit size is written high half first, then low half.
                    w.Write((int)(e.Size >> 32));
                    w.Write((int)e.Size);
                    var name = new char[260];
                    // Names longer than 259 characters are cut, so the 260-character field always
                    // ends in a null; 520 bytes per name.
                    e.Rel.CopyTo(0, name, 0, Math.Min(259, e.Rel.Length));
                    w.Write(Encoding.Unicode.GetBytes(name));
                }
                w.Flush();
                ms.Position = 0;
                return ms;
            }

            public void GetData(ref FORMATETC format, out STGMEDIUM medium)
            {
                // lindex picks the entry in descriptor order; out-of-range indexes fall through to
                // the inner object.
                if (format.cfFormat == Contents && format.lindex >= 0 && format.lindex < _inc.Entries.Count)
                {
                    // The first paste starts the transfer; VirtualStream waits for the bytes.
                    _files.Fetch(_inc);
                    medium = new STGMEDIUM
                    {
                        tymed = TYMED.TYMED_ISTREAM,
                        unionmember = Marshal.GetComInterfaceForObject(new VirtualStream(_inc, format.lindex), typeof(IStream)),
                    };
                    return;
                }
                _inner.GetData(ref format, out medium);
            }

            public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) { _inner.GetDataHere(ref format, ref medium); }
            public int QueryGetData(ref FORMATETC format) { return _inner.QueryGetData(ref format); }
            public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) { return _inner.GetCanonicalFormatEtc(ref formatIn, out formatOut); }
            public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release) { _inner.SetData(ref format, ref medium, release); }
            public IEnumFORMATETC EnumFormatEtc(DATADIR direction) { return _inner.EnumFormatEtc(direction); }
            public int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink sink, out int connection) { return _inner.DAdvise(ref format, advf, sink, out connection); }
            public void DUnadvise(int connection) { _inner.DUnadvise(connection); }
            public int EnumDAdvise(out IEnumSTATDATA advise) { return _inner.EnumDAdvise(out advise); }
        }
        #endregion

        private void Send(Msg type, Action<PacketWriter> body)
        {
            using (var w = new PacketWriter(type)) { body(w); _ps.Post(w.ToPacket()); }
        }

        /// <summary>
        /// Lines reach the viewer's log with the host's local time.
        /// </summary>
        private void Log(string line) { Send(Msg.HostLog, w => w.Write(DateTime.Now.ToString("HH:mm:ss") + "  " + line)); }

        public void SendChat(string text) { Send(Msg.Chat, w => w.Write(text)); }

        /// <summary>Оператор вернулся по билету по новому соединению: старое закрывается без ожидания.</summary>
        internal void Replace()
        {
            // Disposing the stream ends the receive loop, and _byHost makes Ended treat this as a
            // deliberate end rather than a drop.
            _byHost = true;
            _ps.Dispose();
        }

        /// <summary>«Отключить» на хосте; зовётся из пула потоков.</summary>
        public void Disconnect()
        {
            _byHost = true;
            try
            {
                // Waits at most two seconds for Bye to go out; any failure is ignored and the
                // stream is disposed anyway.
                using (var w = new PacketWriter(Msg.Bye)) { w.Write("Пользователь удалённого компьютера завершил сеанс"); _ps.SendAsync(w.ToPacket()).Wait(2000); }
            }
            catch { }
            _ps.Dispose();
        }
    }
}
