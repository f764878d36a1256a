/*
 * Keeps this machine registered with a relay server and accepts operator sessions. RegisterLoop
 * connects, sends HostRegister, waits for RegisterResult and then reads control packets until the
 * link fails, reconnecting every three seconds. Each IncomingSession announcement opens a separate
 * relay connection, which a HostSession then owns. Sessions call Check while logging in and
 * Started and Ended around their lifetime; the agent keeps the live-session list and the ticket
 * table that lets an operator return after a drop. Every event is raised through OnUi.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RaldeVia.Protocol;

namespace RaldeVia
{
    /// <summary>
    /// Сторона помогаемого ПК: держит регистрацию на сервере, одноразовый пароль и сеансы.
    /// Events are raised on the UI thread (the SynchronizationContext of the constructor's thread),
    /// because HostBars builds forms and timers in them.
    /// </summary>
    internal sealed class HostAgent : IDisposable
    {
        /// <summary>Сколько ждать оператора после обрыва связи.</summary>
        public static readonly TimeSpan Grace = TimeSpan.FromMinutes(2);
        /// <summary>
        /// 32 symbols. Since 256 is a multiple of 32, byte % 32 makes every symbol equally likely;
        /// byte 33, for example, gives index 1, 'B'.
        /// </summary>
        private const string PasswordChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private readonly Config _cfg;
        private readonly SynchronizationContext _ui;
        private readonly byte[] _passwordKey;
        /// <summary>Билеты живых сеансов и ждущих возврата после обрыва.</summary>
        private readonly Dictionary<string, HostSession.TicketInfo> _tickets = new Dictionary<string, HostSession.TicketInfo>();
        private readonly List<HostSession> _sessions = new List<HostSession>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Volatile so Dispose, on another thread, sees the current registration stream.
        /// </summary>
        private volatile PacketStream _relay;
        /// <summary>
        /// Written only by SetOnline from RegisterLoop.
        /// </summary>
        private bool _online;

        internal readonly ClipboardMonitor Clipboard;

        public string Password { get; private set; }
        public bool Online { get { return _online; } }

        public event Action OnlineChanged;
        public event Action<HostSession> SessionStarted;
        public event Action<HostSession> SessionEnded;
        public event Action<HostSession, TimeSpan> SessionLost;
        public event Action<HostSession, string> ChatReceived;

        public HostAgent(Config cfg, ClipboardMonitor clipboard)
        {
            _cfg = cfg;
            Clipboard = clipboard;
            // Captured at construction. When it is null, OnUi runs handlers directly on the
            // calling thread.
            _ui = SynchronizationContext.Current;
            // Eight characters from the QR alphabet without look-alikes (0/O, 1/I).
            var bytes = Crypto.Random(8);
            var pwd = new char[8];
            for (int i = 0; i < 8; i++) pwd[i] = PasswordChars[bytes[i] % PasswordChars.Length];
            Password = new string(pwd);
            // Derived once; Check compares proofs against it on every password login.
            _passwordKey = Crypto.PasswordKey(Password);
        }

        /// <summary>
        /// Fire and forget: failures inside the loop are swallowed and retried.
        /// </summary>
        public void Start() { Task.Run(RegisterLoop); }

        // Регистрация на сервере; после обрыва — заново, пока агент жив.
        private async Task RegisterLoop()
        {
            // Each pass opens a fresh connection, and the using disposes it however the pass ends.
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    using (var ps = await RelayConnector.ConnectAsync(_cfg).ConfigureAwait(false))
                    {
                        _relay = ps;
                        using (var w = new PacketWriter(Msg.HostRegister))
                        {
                            w.Write(_cfg.Id);
                            w.Write(Environment.MachineName);
                            w.Write(Wire.Version);
                            await ps.SendAsync(w.ToPacket()).ConfigureAwait(false);
                        }
                        bool ok;
                        string error;
                        // The server must answer registration within 30 s. A refusal throws, which
                        // takes this pass to the retry delay.
                        RelayConnector.ReadResult(await ps.ReceiveAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false), Msg.RegisterResult, out ok, out error);
                        if (!ok) throw new InvalidOperationException(error);
                        SetOnline(true);
                        // The receive loop ends only by an exception: Ping disposing a silent
                        // stream, Dispose closing _relay, or cancellation. Disposing the timer
                        // stops further pings.
                        using (new Timer(_ => Ping(ps), null, 15000, 15000))
                            while (true) Handle(await ps.ReceiveAsync(_stop.Token).ConfigureAwait(false));
                    }
                }
                catch (Exception) { }
                SetOnline(false);
                // Cancellation during the delay is swallowed; the while test then ends the loop.
                try { await Task.Delay(3000, _stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// Runs on a timer thread every 15 s. The 45 s limit is three ping periods.
        /// </summary>
        private static void Ping(PacketStream ps)
        {
            // A link silent for 45 s is dead even if TCP has not noticed.
            if (ps.IdleMilliseconds > 45000) ps.Dispose();
            else ps.Post(PacketWriter.Empty(Msg.Ping));
        }

        private void Handle(Packet p)
        {
            using (var r = p.Reader())
                switch (p.Type)
                {
                    case Msg.ServerList:
                    {
                        // The count comes from the wire, and a negative count throws, which ends
                        // this registration pass.
                        var list = new string[r.ReadInt32()];
                        for (int i = 0; i < list.Length; i++) list[i] = r.ReadString();
                        _cfg.SetServers(list);
                        break;
                    }
                    case Msg.IncomingSession:
                    {
                        string token = r.ReadString(), viewer = r.ReadString();
                        // Runs on its own task so the registration loop keeps reading control
                        // packets.
                        Task.Run(() => JoinAsync(token, viewer));
                        break;
                    }
                }
        }

        // Новое соединение к серверу под этот сеанс; дальше по нему идёт только сеанс.
        private async Task JoinAsync(string token, string viewer)
        {
            // A failure while connecting, joining or running disposes the stream and is not
            // reported further.
            PacketStream ps = null;
            try
            {
                ps = await RelayConnector.ConnectAsync(_cfg).ConfigureAwait(false);
                using (var w = new PacketWriter(Msg.HostSessionJoin)) { w.Write(token); await ps.SendAsync(w.ToPacket()).ConfigureAwait(false); }
                await new HostSession(this, ps, viewer).RunAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                if (ps != null) ps.Dispose();
            }
        }

        /// <summary>
        /// Проверка доказательства: одноразовый пароль, постоянный или билет возврата.
        /// Returns null when accepted, else the refusal text; resumed is the ticket taken.
        /// </summary>
        internal string Check(byte[] proof, string ticketId, Func<byte[], byte[]> expected, out HostSession.TicketInfo resumed)
        {
            // With a ticket id, the ticket must exist and, if no live session owns it, must not
            // have expired; a match removes it, so each ticket logs in only once. Without a ticket
            // id the proof is tried against the one-time password key and then the permanent key,
            // when one is set. expected computes the proof a given key would produce.
            resumed = null;
            if (ticketId.Length > 0)
            {
                lock (_tickets)
                {
                    HostSession.TicketInfo t;
                    // A ticket still owned by a live session is accepted whatever its Expires.
                    if (!_tickets.TryGetValue(ticketId, out t) || (t.Owner == null && t.Expires < DateTime.UtcNow))
                        return "Сеанс больше недоступен: введите пароль заново";
                    if (!Crypto.SameBytes(proof, expected(t.Key))) return SavedPasswords.WrongPassword;
                    _tickets.Remove(ticketId);
                    resumed = t;
                }
                // The viewer may notice a dead link before this side does: the old session goes quietly.
                if (resumed.Owner != null) resumed.Owner.Replace();
                return null;
            }
            if (Crypto.SameBytes(proof, expected(_passwordKey))) return null;
            var permanent = _cfg.PermanentKey;
            if (permanent != null && Crypto.SameBytes(proof, expected(permanent))) return null;
            return SavedPasswords.WrongPassword;
        }

        internal void Started(HostSession s)
        {
            lock (_sessions) _sessions.Add(s);
            // The new ticket becomes usable for a return as soon as the session is registered.
            lock (_tickets) _tickets[s.Ticket.Id] = s.Ticket;
            OnUi(() => { var h = SessionStarted; if (h != null) h(s); });
        }

        /// <summary>Сеанс кончился; при обрыве связи его билет ждёт возврата Grace.</summary>
        internal void Ended(HostSession s, bool lost)
        {
            // Ended acts once per session: a second call finds it already removed and returns.
            lock (_sessions) if (!_sessions.Remove(s)) return;
            lock (_tickets)
            {
                s.Ticket.Owner = null;
                // After a clean end the ticket is removed at once. After a lost link it stays with
                // Owner null, and Check accepts it until Grace (two minutes) has passed or
                // RevokeTicket removes it.
                s.Ticket.Expires = DateTime.UtcNow + Grace;
                if (!lost) _tickets.Remove(s.Ticket.Id);
            }
            if (lost)
            {
                // SessionLost is posted before SessionEnded, so handlers see them in that order.
                OnUi(() => { var h = SessionLost; if (h != null) h(s, Grace); });
            }
            OnUi(() => { var h = SessionEnded; if (h != null) h(s); });
        }

        internal void Chat(HostSession s, string text) { OnUi(() => { var h = ChatReceived; if (h != null) h(s, text); }); }

        /// <summary>«Не пускать»: оборванный сеанс больше не вернётся по билету.</summary>
        public void RevokeTicket(string ticketId)
        {
            lock (_tickets) _tickets.Remove(ticketId);
        }

        private void SetOnline(bool online)
        {
            // Raises OnlineChanged only when the state actually changes, not on every reconnect
            // attempt.
            if (_online == online) return;
            _online = online;
            OnUi(() => { var h = OnlineChanged; if (h != null) h(); });
        }

        private void OnUi(Action a)
        {
            // Post is asynchronous; each handler reads its event field when it runs, not when
            // posted.
            if (_ui != null) _ui.Post(_ => a(), null);
            else a();
        }

        public void Dispose()
        {
            // Cancelling stops the loop and its delay, and disposing _relay breaks its pending
            // receive.
            _stop.Cancel();
            var relay = _relay;
            if (relay != null) relay.Dispose();
            HostSession[] all;
            // Copied under the lock because Disconnect leads to Ended, which removes entries from
            // _sessions.
            lock (_sessions) all = _sessions.ToArray();
            foreach (var s in all) s.Disconnect();
        }
    }
}
