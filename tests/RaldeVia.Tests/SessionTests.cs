using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using RaldeVia.Protocol;
using Xunit;

namespace RaldeVia.Tests
{
    [Collection("host")]
    public class SessionTests
    {
        private readonly HostFixture _host;
        /// <summary>
        /// xunit passes in the one HostFixture shared by the "host" collection.
        /// </summary>
        public SessionTests(HostFixture host) { _host = host; }

        private ViewerSession Connect(string password = null)
        {
            // The password defaults to the agent's current one and is turned into a key by
            // Crypto.PasswordKey. Blocking on Result means a refused connect surfaces as
            // AggregateException, which RefusalsCarryTheReason unwraps.
            return ViewerSession.ConnectAsync(_host.Cfg, _host.Cfg.Id, Crypto.PasswordKey(password ?? _host.Agent.Password), null).Result;
        }

        /// <summary>
        /// The method returns the event's value, or fails the assertion after the given number of
        /// seconds (30 by default). Result rethrows if the source was faulted.
        /// </summary>
        private static T Wait<T>(TaskCompletionSource<T> tcs, int seconds = 30)
        {
            Assert.True(tcs.Task.Wait(seconds * 1000), "не дождались события");
            return tcs.Task.Result;
        }

        [Fact]
        public void StartShowsIdAndPasswordAndRegisters()
        {
            // The control texts are gathered on the UI thread, since WinForms controls must be
            // read from the thread that owns them.
            var texts = _host.OnUi(() => All(_host.Form).Select(c => c.Text).ToList());
            // The ID must appear as FormatId groups it, for example "123 456 789".
            Assert.Contains(Wire.FormatId(_host.Cfg.Id), texts);
            Assert.Contains(_host.Agent.Password, texts);
        }

        /// <summary>
        /// The walk is depth first: a control itself, then all of its descendants in Controls
        /// order.
        /// </summary>
        private static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }

        [Fact]
        public void ViewerSeesTheScreenAndControlsTheHost()
        {
            var session = Connect();
            var monitors = new TaskCompletionSource<Rectangle[]>();
            var frame = new TaskCompletionSource<List<ViewerSession.FrameRect>>();
            var log = new TaskCompletionSource<string>();
            var service = new TaskCompletionSource<ServiceState>();
            // All handlers are attached before Start, so events raised as soon as the session
            // starts are not missed.
            session.MonitorList += (list, primary) => monitors.TrySetResult(list);
            session.Frame += (w, h, rects) => frame.TrySetResult(rects);
            session.HostLog += line => log.TrySetResult(line);
            session.ServiceStatus += state => service.TrySetResult(state);
            session.Start();
            var screen = Wait(monitors)[0];
            var rect = Wait(frame)[0];
            // Each frame rectangle carries an encoded image whose decoded width equals the
            // rectangle's W.
            using (var img = Image.FromStream(new MemoryStream(rect.Data))) Assert.Equal(rect.W, img.Width);
            Assert.Contains("Захват экрана", Wait(log));
            // Host and viewer run on the same machine, so the state the host reports must equal
            // SecureDesktop.State() read here.
            Assert.Equal(SecureDesktop.State(), Wait(service));
            Assert.True(session.ReceivedBytes > 0);

            // A click lands in a window of the host at the place the viewer clicked.
            var clicked = new TaskCompletionSource<Point>();
            // The window is borderless and topmost, 200x150, placed at offset (300, 200) from the
            // first monitor's origin. A viewer click at (350, 260) therefore lands at (350-300,
            // 260-200) = (50, 60) in its client coordinates.
            var target = _host.OnUi(() =>
            {
                var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(screen.X + 300, screen.Y + 200, 200, 150), TopMost = true };
                f.MouseDown += (s, e) => clicked.TrySetResult(e.Location);
                f.Show();
                return f;
            });
            session.MouseMove(350, 260);
            // The test waits until the host's cursor actually sits at the monitor origin plus
            // (350, 260) before pressing the button.
            HostFixture.Until(() => Cursor.Position == new Point(screen.X + 350, screen.Y + 260), 10);
            // Button 0 is sent as a down and then an up at the same point, and the window sees the
            // down as a MouseDown.
            session.MouseButton(0, true, 350, 260);
            session.MouseButton(0, false, 350, 260);
            Assert.Equal(new Point(50, 60), Wait(clicked, 10));
            _host.OnUi(() => target.Close());
            session.Disconnect();
        }

        [Fact]
        public void RefusalsCarryTheReason()
        {
            // A wrong password is refused with UnauthorizedAccessException carrying
            // SavedPasswords.WrongPassword as its message.
            var wrong = Assert.Throws<AggregateException>(() => Connect("неверный")).InnerException;
            Assert.IsType<UnauthorizedAccessException>(wrong);
            Assert.Equal(SavedPasswords.WrongPassword, wrong.Message);

            // ID 999999999 is not registered, so the relay answers with its "not online"
            // ConnectResult. Describe hands that reason through as the text.
            var unknown = Assert.Throws<AggregateException>(() => ViewerSession.ReachAsync(_host.Cfg, "999999999").Result).InnerException;
            Assert.Equal("Компьютер с таким ID не в сети", RelayConnector.Describe(unknown));

            // With no pin in the settings the relay's self-signed certificate is not trusted.
            var noPin = Config.Load();
            // The empty pin is set on a freshly loaded Config, so the shared Cfg keeps its pin for
            // the other tests.
            typeof(Config).GetProperty("ServerPin").SetValue(noPin, "");
            var forged = Assert.Throws<AggregateException>(() => ViewerSession.ReachAsync(noPin, _host.Cfg.Id).Result).InnerException;
            Assert.Equal("не удалось проверить подлинность сервера", RelayConnector.Describe(forged));
        }

        [Fact]
        public void ChatAndClipboardCrossBothWays()
        {
            var started = new TaskCompletionSource<HostSession>();
            var heard = new TaskCompletionSource<string>();
            // Host-side handlers are attached before Connect so the new session's start is caught.
            Action<HostSession> onStart = s => started.TrySetResult(s);
            Action<HostSession, string> onChat = (s, text) => heard.TrySetResult(text);
            _host.Agent.SessionStarted += onStart;
            _host.Agent.ChatReceived += onChat;
            var session = Connect();
            var chat = new TaskCompletionSource<string>();
            var clip = new TaskCompletionSource<string>();
            session.Chat += text => chat.TrySetResult(text);
            // Only the text put there by the host-side program completes the wait. Other clipboard
            // updates, such as the text this test sent, are ignored.
            session.Clipboard += data => { if (data.Text == "с хоста") clip.TrySetResult(data.Text); };
            session.Start();
            try
            {
                session.SendChat("здравствуйте");
                Assert.Equal("здравствуйте", Wait(heard));
                Wait(started).SendChat("слушаю");
                Assert.Equal("слушаю", Wait(chat));

                session.SendClipboard(new ClipData { Text = "от оператора" });
                // The host clipboard is read on the UI thread, because the clipboard needs an STA
                // thread. Polling covers the delay until the sent text is applied.
                HostFixture.Until(() => _host.OnUi(() => Clipboard.GetText()) == "от оператора", 10);
                // Text copied by another program on the host's display.
                Process.Start(new ProcessStartInfo("sh", "-c \"printf 'с хоста' | xclip -selection clipboard -i >/dev/null 2>&1\"") { UseShellExecute = false }).WaitForExit();
                // The text is put on the host's clipboard by xclip through sh, with its output
                // thrown away. The session must then report it to the viewer.
                Assert.Equal("с хоста", Wait(clip));

                // Files copied on the viewer (purpose 1) land on the host's clipboard.
                var file = Path.Combine(Path.GetTempPath(), "copy-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(file, "копия");
                // The source file lives under a fresh GUID name in the temp folder, and the last
                // two arguments are 0.
                session.Files.Send(new[] { file }, FileTransfer.PurposeClipboard, 0, 0);
                string[] pasted = null;
                // The assignment inside the lambda keeps the last list read. Polling stops once
                // the host clipboard holds a file drop list, and Single then requires it to name
                // exactly one file.
                HostFixture.Until(() => (pasted = _host.OnUi(() => Clipboard.GetFileDropList()?.Cast<string>().ToArray())) != null, 15);
                Assert.Equal("копия", File.ReadAllText(pasted.Single()));
            }
            finally
            {
                _host.Agent.SessionStarted -= onStart;
                _host.Agent.ChatReceived -= onChat;
                session.Disconnect();
            }
        }

        [Fact]
        public void DroppedFileArrivesAndIsReported()
        {
            var session = Connect();
            session.Start();
            var file = Path.Combine(Path.GetTempPath(), "drop-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "содержимое");
            var result = new TaskCompletionSource<string>();
            session.Files.Result += (ok, text) => result.TrySetResult(ok + " " + text);
            session.Files.Send(new[] { file }, FileTransfer.PurposeDrop, 10, 10);
            // The report reads as ok and text joined by a space. It must start with "True Файлы".
            var report = Wait(result);
            Assert.StartsWith("True Файлы", report);
            // The destination folder is taken as everything from the first directory separator to
            // the end, so the report must end with that folder's path.
            var folder = report.Substring(report.IndexOf(Path.DirectorySeparatorChar));
            Assert.Equal("содержимое", File.ReadAllText(Path.Combine(folder, Path.GetFileName(file))));
            session.Disconnect();
        }

        [Fact]
        public void HostDisconnectEndsBothSides()
        {
            var started = new TaskCompletionSource<HostSession>();
            var ended = new TaskCompletionSource<HostSession>();
            // onEnd only reacts to the session this test started, since other sessions on the
            // shared agent may end meanwhile.
            Action<HostSession> onStart = s => started.TrySetResult(s), onEnd = s => { if (started.Task.IsCompleted && s == started.Task.Result) ended.TrySetResult(s); };
            _host.Agent.SessionStarted += onStart;
            _host.Agent.SessionEnded += onEnd;
            try
            {
                var session = Connect();
                var closed = new TaskCompletionSource<string>();
                session.Closed += reason => closed.TrySetResult(reason);
                session.Start();
                var hostSide = Wait(started);
                // The host bar lists the operator with "Отключить".
                HostFixture.Until(() => _host.OnUi(() => Application.OpenForms.OfType<SessionBarForm>().Any(f => All(f).Any(c => c.Text == "Отключить"))), 10);
                // Disconnect runs off the test thread, which then waits both for the host's
                // SessionEnded for that same session and for the viewer's Closed reason.
                Task.Run(hostSide.Disconnect);
                Assert.Same(hostSide, Wait(ended));
                Assert.Equal("Пользователь удалённого компьютера завершил сеанс", Wait(closed));
            }
            finally
            {
                _host.Agent.SessionStarted -= onStart;
                _host.Agent.SessionEnded -= onEnd;
            }
        }

        /// <summary>
        /// Disposing the private PacketStream cuts the link under the session. Without forever, the
        /// session reconnects, as LostLinkResumesWithTheTicket shows. With _closed set first, the
        /// host is left holding a lost session, as RevokedTicketIsRefused uses.
        /// </summary>
        private static void DropLink(ViewerSession session, bool forever)
        {
            if (forever) typeof(ViewerSession).GetField("_closed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, true);
            ((PacketStream)typeof(ViewerSession).GetField("_ps", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session)).Dispose();
        }

        [Fact]
        public void LostLinkResumesWithTheTicket()
        {
            var started = new TaskCompletionSource<HostSession>();
            var resumed = new TaskCompletionSource<HostSession>();
            // A null ResumedFrom marks a fresh session. Any other value marks one that resumed an
            // earlier ticket.
            Action<HostSession> onStart = s => { if (s.ResumedFrom == null) started.TrySetResult(s); else resumed.TrySetResult(s); };
            _host.Agent.SessionStarted += onStart;
            try
            {
                var session = Connect();
                var back = new TaskCompletionSource<bool>();
                var chat = new TaskCompletionSource<string>();
                bool reconnecting = false;
                session.Reconnecting += () => reconnecting = true;
                session.Reconnected += () => back.TrySetResult(true);
                session.Chat += text => chat.TrySetResult(text);
                session.Start();
                var first = Wait(started);
                // The session must raise Reconnecting and then Reconnected on its own, with no
                // call from the test.
                DropLink(session, false);
                Assert.True(Wait(back));
                Assert.True(reconnecting);
                var second = Wait(resumed);
                // The resumed host session names the first session's ticket Id as its origin.
                Assert.Equal(first.Ticket.Id, second.ResumedFrom);
                // Chat from the new host session reaches the same ViewerSession object, so the
                // viewer kept its handlers across the resume.
                second.SendChat("снова на связи");
                Assert.Equal("снова на связи", Wait(chat));
                session.Disconnect();
            }
            finally { _host.Agent.SessionStarted -= onStart; }
        }

        [Fact]
        public void RevokedTicketIsRefused()
        {
            var lost = new TaskCompletionSource<HostSession>();
            Action<HostSession, TimeSpan> onLost = (s, grace) => lost.TrySetResult(s);
            _host.Agent.SessionLost += onLost;
            try
            {
                // The session is dropped for good, so the host reports it through SessionLost.
                DropLink(Connect(), true);
                var s = Wait(lost);
                HostSession.TicketInfo taken;
                // A key other than the ticket's own, presented with the lost session's ticket Id,
                // is refused with WrongPassword.
                Assert.Equal(SavedPasswords.WrongPassword, _host.Agent.Check(new byte[32], s.Ticket.Id, k => k, out taken));
                // "Не пускать" on the host bar revokes the ticket.
                var refuse = default(Button);
                // The button is looked up on the UI thread, and the lookup is polled until the
                // session bar shows it.
                HostFixture.Until(() => (refuse = _host.OnUi(() => Application.OpenForms.OfType<SessionBarForm>().SelectMany(f => All(f)).OfType<Button>().FirstOrDefault(b => b.Text == "Не пускать"))) != null, 10);
                _host.OnUi(() => refuse.PerformClick());
                // After revoking, the ticket's own key gets an answer other than WrongPassword,
                // yet taken stays null, so the revoked ticket yields no ticket info.
                Assert.NotEqual(SavedPasswords.WrongPassword, _host.Agent.Check(s.Ticket.Key, s.Ticket.Id, k => k, out taken));
                Assert.Null(taken);
            }
            finally { _host.Agent.SessionLost -= onLost; }
        }
    }
}
