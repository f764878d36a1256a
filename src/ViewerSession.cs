/*
 * Opens a relayed link to a remote host, authenticates on it and then turns incoming packets into
 * events and outgoing input into packets. ReachAsync connects through the server, sends
 * ViewerConnect and times one Echo. ConnectAsync takes that probed stream and AuthAsync runs the
 * key exchange, enables encryption, answers the host's challenge and stores the ticket id and key
 * it returns. After Start, a timer pings every 2 s while ReceiveLoop reads packets and Dispatch
 * raises events or hands file messages to Files. A failed link without Bye goes to ResumeAsync,
 * which repeats reach and auth with the ticket key, swaps the stream into _ps and Files and
 * reselects the monitor; a Bye, a refusal or the resume deadline goes to End.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RaldeVia.Protocol;

namespace RaldeVia
{
    /// <summary>
    /// Сеанс оператора: канал к хосту через сервер, картинка, ввод, чат, буфер обмена, файлы.
    /// Events are raised on the network thread; SessionView marshals them to the UI.
    /// A lost link is re-established with the resume ticket, without the password.
    /// </summary>
    internal sealed class ViewerSession
    {
        /// <summary>
        /// ReplyTimeout bounds each single reply wait during probe and auth, ResumeTime bounds the
        /// whole reconnect loop, and LinkTimeoutMs is how long Tick tolerates a silent stream.
        /// </summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ResumeTime = TimeSpan.FromSeconds(90);
        private const int LinkTimeoutMs = 15000;

        /// <summary>Проба хоста: соединение уже дошло до него и он ответил на Echo.</summary>
        public sealed class Reached : IDisposable
        {
            internal PacketStream Stream;
            internal int RoundTrip;

            /// <summary>
            /// Hands over ownership of the stream: once taken, Dispose has nothing left to close,
            /// so a probe passed to ConnectAsync is not closed under the session that now uses its
            /// stream.
            /// </summary>
            internal PacketStream Take()
            {
                var ps = Stream;
                Stream = null;
                return ps;
            }

            public void Dispose()
            {
                var ps = Take();
                if (ps != null) ps.Dispose();
            }
        }

        /// <summary>
        /// One changed rectangle of the host screen, in frame coordinates, with its encoded image
        /// bytes as received.
        /// </summary>
        public sealed class FrameRect
        {
            public int X, Y, W, H;
            public byte[] Data;
        }

        private readonly Config _cfg;
        /// <summary>
        /// ResumeAsync replaces this on the network thread while the timer and UI callers read it,
        /// so each reader copies it once and works with that copy.
        /// </summary>
        private volatile PacketStream _ps;
        /// <summary>
        /// Both ticket fields come from the last successful AuthResult and are sent on resume in
        /// place of the password key.
        /// </summary>
        private string _ticketId;
        private byte[] _ticketKey;
        private volatile bool _closed;
        /// <summary>
        /// Last index passed to SelectMonitor; 0 means none was chosen, and then nothing is resent
        /// after a resume.
        /// </summary>
        private int _monitor;
        private long _received;
        private readonly Timer _echo;

        public string TargetId { get; private set; }
        public string HostName { get; private set; }
        public FileTransfer Files { get; private set; }
        public long ReceivedBytes { get { return Interlocked.Read(ref _received); } }
        /// <summary>Миллисекунды до хоста и обратно: сначала по пробе, затем по эхо-ответам.</summary>
        public int RoundTrip { get; private set; }

        public event Action<int, int, List<FrameRect>> Frame;
        public event Action<int> CursorShape;
        public event Action<Rectangle[], int> MonitorList;
        public event Action<ServiceState> ServiceStatus;
        public event Action<string> HostLog;
        public event Action<ClipData> Clipboard;
        public event Action<string> Chat;
        public event Action Reconnecting;
        public event Action Reconnected;
        public event Action<string> Closed;

        private ViewerSession(Config cfg, string id, PacketStream ps, int rtt)
        {
            _cfg = cfg;
            TargetId = id;
            _ps = ps;
            RoundTrip = rtt;
            Files = new FileTransfer(ps);
            // The timer is created stopped; Start arms it.
            _echo = new Timer(_ => Tick());
        }

        public static string ViewerName { get { return Environment.UserName; } }

        /// <summary>Дойти до хоста через сервер и замерить его ответ.</summary>
        public static async Task<Reached> ReachAsync(Config cfg, string id)
        {
            var ps = await RelayConnector.ConnectAsync(cfg).ConfigureAwait(false);
            try
            {
                using (var w = new PacketWriter(Msg.ViewerConnect))
                {
                    w.Write(id);
                    w.Write(ViewerName);
                    await ps.SendAsync(w.ToPacket()).ConfigureAwait(false);
                }
                bool ok;
                string error;
                // The server's ConnectResult decides whether the host was reached; its error text
                // becomes the exception message.
                RelayConnector.ReadResult(await ps.ReceiveAsync(ReplyTimeout).ConfigureAwait(false), Msg.ConnectResult, out ok, out error);
                if (!ok) throw new InvalidOperationException(error);
                // The clock starts only after the server accepted, so RoundTrip covers just the
                // echo trip to the host and back; the reply's content is not checked.
                var clock = Stopwatch.StartNew();
                using (var w = new PacketWriter(Msg.Echo)) { w.Write(clock.ElapsedTicks); await ps.SendAsync(w.ToPacket()).ConfigureAwait(false); }
                var reply = await ps.ReceiveAsync(ReplyTimeout).ConfigureAwait(false);
                if (reply.Type != Msg.EchoReply) throw new InvalidOperationException("Удалённый компьютер ответил не по протоколу");
                return new Reached { Stream = ps, RoundTrip = (int)clock.ElapsedMilliseconds };
            }
            catch
            {
                // Any failure, including a timeout, closes the stream before rethrowing, so the
                // caller never receives a half-set-up stream.
                ps.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Войти по ключу пароля. A refusal is UnauthorizedAccessException with the host's text
        /// (SavedPasswords.WrongPassword for a wrong password).
        /// </summary>
        public static async Task<ViewerSession> ConnectAsync(Config cfg, string id, byte[] passwordKey, Reached reached)
        {
            // A null probe means none was made beforehand, so one is made here; after Take the
            // caller's Dispose of the probe no longer touches the stream.
            if (reached == null) reached = await ReachAsync(cfg, id).ConfigureAwait(false);
            var ps = reached.Take();
            try
            {
                var session = new ViewerSession(cfg, id, ps, reached.RoundTrip);
                // An empty ticket id marks a login by password key rather than a resume.
                await session.AuthAsync(ps, passwordKey, "").ConfigureAwait(false);
                return session;
            }
            catch
            {
                ps.Dispose();
                throw;
            }
        }

        // SecureHello в обе стороны, затем шифрование, затем ответ на вызов хоста.
        private async Task AuthAsync(PacketStream ps, byte[] key, string ticketId)
        {
            var kx = new Crypto.KeyExchange();
            // Order matters: both public keys are exchanged in clear, the four channel keys are
            // derived from the agreed secret and both publics, and only then is encryption
            // switched on for everything that follows.
            using (var w = new PacketWriter(Msg.SecureHello)) { w.WriteBytes(kx.Public); await ps.SendAsync(w.ToPacket()).ConfigureAwait(false); }
            var hello = await Expect(ps, Msg.SecureHello).ConfigureAwait(false);
            byte[] hostPublic;
            using (var r = hello.Reader()) hostPublic = r.ReadBlob();
            var keys = Crypto.ChannelKeys(kx.Agree(hostPublic), kx.Public, hostPublic);
            ps.EnableEncryption(keys[0], keys[1], keys[2], keys[3]);

            byte[] nonce;
            using (var r = (await Expect(ps, Msg.AuthChallenge).ConfigureAwait(false)).Reader()) nonce = r.ReadBlob();
            using (var w = new PacketWriter(Msg.AuthResponse))
            {
                // The proof ties the key to the host's nonce and to both public keys of this
                // exchange; a null key is sent as an empty array so Proof always gets bytes.
                w.WriteBytes(Crypto.Proof(key ?? new byte[0], nonce, kx.Public, hostPublic));
                w.Write(ViewerName);
                w.Write(ticketId);
                await ps.SendAsync(w.ToPacket()).ConfigureAwait(false);
            }
            var result = await Expect(ps, Msg.AuthResult).ConfigureAwait(false);
            using (var r = result.Reader())
            {
                // On success the reply holds a string that is read and discarded, then the host
                // name, the new ticket id and ticket key; on failure only the reason.
                if (!r.ReadBoolean()) throw new UnauthorizedAccessException(r.ReadString());
                r.ReadString();
                HostName = r.ReadString();
                _ticketId = r.ReadString();
                _ticketKey = r.ReadBlob();
            }
        }

        private static async Task<Packet> Expect(PacketStream ps, Msg type)
        {
            var p = await ps.ReceiveAsync(ReplyTimeout).ConfigureAwait(false);
            // A Bye at any step becomes UnauthorizedAccessException with the host's text, which
            // ResumeAsync treats as final rather than retrying.
            if (p.Type == Msg.Bye)
                using (var r = p.Reader()) throw new UnauthorizedAccessException(r.ReadString());
            if (p.Type != type) throw new InvalidOperationException("Удалённый компьютер ответил не по протоколу");
            return p;
        }

        /// <summary>Начать приём: до вызова события некому слушать.</summary>
        public void Start()
        {
            // First echo at once, then every 2000 ms.
            _echo.Change(0, 2000);
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// The inner loop runs until a receive or Dispatch throws; a ClosedByHost ends the session
        /// without resuming, any other error disposes the stream and tries a resume, and on success
        /// the outer loop reads from the new _ps.
        /// </summary>
        private async Task ReceiveLoop()
        {
            while (!_closed)
            {
                var ps = _ps;
                try
                {
                    while (true) Dispatch(await ps.ReceiveAsync(CancellationToken.None).ConfigureAwait(false));
                }
                catch (ClosedByHost ex)
                {
                    End(ex.Message);
                    return;
                }
                catch (Exception)
                {
                    ps.Dispose();
                    if (_closed) return;
                    if (!await ResumeAsync().ConfigureAwait(false)) return;
                }
            }
        }

        /// <summary>
        /// Separates a deliberate Bye from a broken link inside ReceiveLoop.
        /// </summary>
        private sealed class ClosedByHost : Exception
        {
            public ClosedByHost(string reason) : base(reason) { }
        }

        // Связь пропала не по Bye: заходим заново и продолжаем по билету.
        private async Task<bool> ResumeAsync()
        {
            // The deadline covers all attempts together: with ResumeTime of 90 s and a 2 s pause
            // after each failure, there are at most about 45 tries if connects fail fast.
            Raise(Reconnecting);
            var deadline = DateTime.UtcNow + ResumeTime;
            string reason = "Связь с удалённым компьютером потеряна";
            while (!_closed && DateTime.UtcNow < deadline)
            {
                PacketStream ps = null;
                try
                {
                    var reached = await ReachAsync(_cfg, TargetId).ConfigureAwait(false);
                    ps = reached.Take();
                    await AuthAsync(ps, _ticketKey, _ticketId).ConfigureAwait(false);
                    // _ps and Files are switched only after auth succeeds, so new Post calls reach
                    // a stream that is already encrypted and accepted.
                    _ps = ps;
                    Files.Reset(ps);
                    RoundTrip = reached.RoundTrip;
                    // The host on a new link starts without the viewer's choice, so a remembered
                    // monitor is sent again.
                    if (_monitor != 0) SelectMonitor(_monitor);
                    Raise(Reconnected);
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (ps != null) ps.Dispose();
                    reason = ex.Message;
                    break;
                }
                catch (Exception)
                {
                    if (ps != null) ps.Dispose();
                    await Task.Delay(2000).ConfigureAwait(false);
                }
            }
            End(reason);
            return false;
        }

        /// <summary>
        /// Timer and Files are disposed on every call, but only the first call closes the stream
        /// and raises Closed, on the network thread.
        /// </summary>
        private void End(string reason)
        {
            _echo.Dispose();
            Files.Dispose();
            if (_closed) return;
            _closed = true;
            _ps.Dispose();
            var h = Closed;
            if (h != null) h(reason);
        }

        private void Dispatch(Packet p)
        {
            // Counts payload plus header, so ReceivedBytes reflects bytes on the wire per packet.
            Interlocked.Add(ref _received, p.Data.Length + Wire.HeaderSize);
            using (var r = p.Reader())
                switch (p.Type)
                {
                    case Msg.FrameUpdate:
                    {
                        // Layout: frame width, height, rectangle count, then per rectangle x, y,
                        // w, h, a codec byte and the image blob.
                        int w = r.ReadInt32(), h = r.ReadInt32(), n = r.ReadInt32();
                        var rects = new List<FrameRect>(n);
                        for (int i = 0; i < n; i++)
                        {
                            var fr = new FrameRect { X = r.ReadInt32(), Y = r.ReadInt32(), W = r.ReadInt32(), H = r.ReadInt32() };
                            r.ReadByte();                       // кодек: картинку узнаёт Image.FromStream
                            fr.Data = r.ReadBlob();
                            rects.Add(fr);
                        }
                        // The ack goes out before drawing, so the host can encode the next frame meanwhile.
                        _ps.Post(PacketWriter.Empty(Msg.FrameAck));
                        var h2 = Frame;
                        if (h2 != null) h2(w, h, rects);
                        break;
                    }
                    case Msg.MonitorList:
                    {
                        var list = new Rectangle[r.ReadInt32()];
                        for (int i = 0; i < list.Length; i++) list[i] = new Rectangle(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                        // The primary monitor's index follows the rectangles.
                        int primary = r.ReadInt32();
                        var h2 = MonitorList;
                        if (h2 != null) h2(list, primary);
                        break;
                    }
                    case Msg.CursorShape: { var h2 = CursorShape; if (h2 != null) h2(r.ReadInt32()); break; }
                    case Msg.ServiceStatus: { var h2 = ServiceStatus; if (h2 != null) h2((ServiceState)r.ReadByte()); break; }
                    case Msg.HostLog: { var h2 = HostLog; if (h2 != null) h2(r.ReadString()); break; }
                    case Msg.Chat: { var h2 = Chat; if (h2 != null) h2(r.ReadString()); break; }
                    case Msg.Clipboard:
                    {
                        var data = ReadClip(r);
                        var h2 = Clipboard;
                        // Clips with neither text nor image are not raised.
                        if (h2 != null && !data.IsEmpty) h2(data);
                        break;
                    }
                    case Msg.Echo:
                    {
                        // The host's own echo is answered with its value unchanged, on the current
                        // stream.
                        using (var w = new PacketWriter(Msg.EchoReply)) { w.Write(r.ReadInt64()); _ps.Post(w.ToPacket()); }
                        break;
                    }
                    case Msg.EchoReply:
                        // The reply carries the timestamp Tick sent, so the difference in ticks is
                        // scaled to milliseconds; with a Frequency of 10,000,000 and a difference
                        // of 250,000 ticks, RoundTrip becomes 25.
                        RoundTrip = (int)((Stopwatch.GetTimestamp() - r.ReadInt64()) * 1000 / Stopwatch.Frequency);
                        break;
                    case Msg.Bye:
                        // Thrown out of Dispatch so ReceiveLoop ends the session without a resume.
                        throw new ClosedByHost(r.ReadString());
                    // All file-transfer messages go to Files, which sends on the stream last given
                    // to it.
                    case Msg.FileStart: case Msg.FileData: case Msg.FileEnd: case Msg.FileCancel:
                    case Msg.FileResult: case Msg.FileFetch: case Msg.FileAck:
                        Files.Handle(p);
                        break;
                }
        }

        /// <summary>
        /// Empty text or image turns into null; ClipPacket reverses this by writing an empty string
        /// or array for null.
        /// </summary>
        internal static ClipData ReadClip(BinaryReader r)
        {
            var data = new ClipData { Text = r.ReadString(), Png = r.ReadBlob() };
            if (data.Text.Length == 0) data.Text = null;
            if (data.Png.Length == 0) data.Png = null;
            return data;
        }

        internal static byte[] ClipPacket(ClipData data)
        {
            using (var w = new PacketWriter(Msg.Clipboard))
            {
                w.Write(data.Text ?? "");
                w.WriteBytes(data.Png ?? new byte[0]);
                return w.ToPacket();
            }
        }

        // Раз в 2 с: замер задержки; тишина дольше LinkTimeoutMs — связь считается потерянной.
        private void Tick()
        {
            var ps = _ps;
            // Uses one copy of _ps so the checks and the ping apply to the same stream.
            if (_closed || ps.IsClosed) return;
            // After more than 15000 ms without traffic the stream is disposed instead of pinged.
            if (ps.IdleMilliseconds > LinkTimeoutMs) { ps.Dispose(); return; }
            // The raw Stopwatch timestamp is sent so that the EchoReply case can compute the
            // elapsed time from it.
            using (var w = new PacketWriter(Msg.Echo)) { w.Write(Stopwatch.GetTimestamp()); ps.Post(w.ToPacket()); }
        }

        private static void Raise(Action a) { if (a != null) a(); }

        /// <summary>
        /// Builds one packet and posts it on whatever stream _ps holds at call time.
        /// </summary>
        private void Send(Msg type, Action<PacketWriter> body)
        {
            using (var w = new PacketWriter(type)) { body(w); _ps.Post(w.ToPacket()); }
        }

        public void Disconnect()
        {
            // _closed is set first, so when ReceiveLoop's read fails on the disposed stream it
            // returns instead of resuming.
            if (_closed) return;
            _closed = true;
            _echo.Dispose();
            var ps = _ps;
            try
            {
                // Bye is awaited at most 2 s and any error is ignored, so Disconnect always goes
                // on to dispose; Closed is not raised here.
                using (var w = new PacketWriter(Msg.Bye)) { w.Write(""); ps.SendAsync(w.ToPacket()).Wait(2000); }
            }
            catch { }
            ps.Dispose();
            Files.Dispose();
        }

        public void SendChat(string text) { Send(Msg.Chat, w => w.Write(text)); }
        public void CtrlAltDel() { _ps.Post(PacketWriter.Empty(Msg.CtrlAltDel)); }
        public void ReleaseAll() { _ps.Post(PacketWriter.Empty(Msg.ReleaseAll)); }
        public void SendClipboard(ClipData data) { if (data != null && !data.IsEmpty) _ps.Post(ClipPacket(data)); }

        /// <summary>-1 — все мониторы.</summary>
        public void SelectMonitor(int index)
        {
            _monitor = index;
            Send(Msg.SelectMonitor, w => w.Write(index));
        }

        public void MouseMove(int x, int y) { Send(Msg.MouseMove, w => { w.Write(x); w.Write(y); }); }

        public void MouseButton(int button, bool down, int x, int y)
        {
            // The button is sent as a single byte, followed by its state and the position.
            Send(Msg.MouseButton, w => { w.Write((byte)button); w.Write(down); w.Write(x); w.Write(y); });
        }

        public void Wheel(int delta, bool horizontal) { Send(Msg.MouseWheel, w => { w.Write(delta); w.Write(horizontal); }); }

        public void Key(int vk, int scan, bool extended, bool down)
        {
            Send(Msg.Key, w => { w.Write(vk); w.Write(scan); w.Write(extended); w.Write(down); });
        }
    }
}
