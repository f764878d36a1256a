/*
 * Drives the real windows on the UI thread of a shared host fixture whose agent accepts
 * connections under the fixture's config ID. Private fields and methods are reached by reflection,
 * to read labels and to call Open, CloseView and Save as the controls would. Results that arrive
 * asynchronously are polled with HostFixture.Until. Tests that change shared state, such as event
 * handlers or settings, restore it in finally blocks, so later tests in the "host" collection
 * start from the same state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RaldeVia.Protocol;
using Xunit;

namespace RaldeVia.Tests
{
    /// <summary>The jobs as the windows run them: connect dialog, session tabs, settings, about.</summary>
    [Collection("host")]
    public class UiTests
    {
        private readonly HostFixture _host;
        public UiTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Reads a non-public instance field by name; a misspelt name makes GetField return null,
        /// and the call then fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // The operator's PC: the same settings under another ID.
        private Config ViewerConfig()
        {
            var cfg = Config.Load();
            // Changing the ID through reflection lets the dialog treat the fixture's ID as a
            // remote computer rather than as its own.
            typeof(Config).GetProperty("Id").SetValue(cfg, "111111111");
            return cfg;
        }

        [Fact]
        public void WindowQrCodeIsRecognized()
        {
            // The control is drawn onto a bitmap that is 40 pixels larger in each direction,
            // leaving a 20-pixel white margin around the code before it is recognized.
            QrCode.Found Read(QrBox box)
            {
                using (var bmp = new Bitmap(box.Width + 40, box.Height + 40))
                {
                    using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                    box.DrawToBitmap(bmp, new Rectangle(20, 20, box.Width, box.Height));
                    return QrCode.Recognize(new QrCode.Clip(bmp));
                }
            }
            // OnUi runs the delegate on the UI thread and hands back its result, so the control is
            // only touched from the thread that owns it.
            var found = _host.OnUi(() => Read(Field<QrBox>(_host.Form, "_qr")));
            Assert.Equal(_host.Cfg.Id, found.Id);
            Assert.Equal(_host.Agent.Password, found.Password);
            // A code whose data holds a finder-like run: the search must not stop before the real third finder.
            var drawn = _host.OnUi(() =>
            {
                using (var box = new QrBox { Size = new Size(132, 132) })
                {
                    box.Set("113171346", "3GARZENS");
                    return Read(box);
                }
            });
            Assert.Equal("113171346", drawn?.Id);
            Assert.Equal("3GARZENS", drawn.Password);
            // A blank bitmap contains no code, and Recognize is expected to return null for it
            // rather than throw.
            Assert.Null(QrCode.Recognize(new QrCode.Clip(new Bitmap(200, 200))));
        }

        [Fact]
        public void ConnectDialogRefusesOwnIdAndConnectsWithPassword()
        {
            // Passing the fixture's own ID as the target makes the dialog show the error without
            // connecting.
            var own = _host.OnUi(() => { var d = new ConnectDialog(_host.Cfg, _host.Cfg.Id); d.Show(); return d; });
            HostFixture.Until(() => _host.OnUi(() => Field<Label>(own, "_error").Text) == "Это ID вашего компьютера.", 10);
            _host.OnUi(() => own.Close());

            // With the agent's password supplied, the dialog connects without user input; Session
            // becomes non-null once the connection is up.
            var dlg = _host.OnUi(() => { var d = new ConnectDialog(ViewerConfig(), _host.Cfg.Id, null, null, _host.Agent.Password); d.Show(); return d; });
            HostFixture.Until(() => _host.OnUi(() => dlg.Session) != null, 30);
            _host.OnUi(() => { dlg.Session.Disconnect(); dlg.Close(); });
        }

        [Fact]
        public void SessionTabsMarkUnreadChatAndShowQuality()
        {
            // A concurrent queue collects the host-side sessions as the agent raises
            // SessionStarted, and its count is polled below.
            var hostSide = new System.Collections.Concurrent.ConcurrentQueue<HostSession>();
            Action<HostSession> onStart = s => hostSide.Enqueue(s);
            _host.Agent.SessionStarted += onStart;
            var form = _host.Form;
            try
            {
                var open = typeof(MainForm).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Instance);
                var key = Crypto.PasswordKey(_host.Agent.Password);
                // Two viewer sessions are opened through Open. The first tab has no Tag and is not
                // a session, so three tabs are expected, and index 2 shows that the newest session
                // is selected.
                foreach (var _ in new[] { 1, 2 })
                {
                    var session = ViewerSession.ConnectAsync(ViewerConfig(), _host.Cfg.Id, key, null).Result;
                    _host.OnUi(() => open.Invoke(form, new object[] { session }));
                }
                HostFixture.Until(() => hostSide.Count == 2, 10);
                var tabs = Field<TabControl>(form, "_tabs");
                Assert.Equal(3, _host.OnUi(() => tabs.TabCount));
                Assert.Equal(2, _host.OnUi(() => tabs.SelectedIndex));

                // Chat to the first (hidden) tab marks it unread.
                hostSide.First().SendChat("вы здесь?");
                HostFixture.Until(() => _host.OnUi(() => tabs.TabPages[1].Text).StartsWith("● "), 10);
                var active = _host.OnUi(() => (SessionView)tabs.SelectedTab.Tag);
                // Both the round-trip time and the rate must be measured before Describe is
                // checked.
                HostFixture.Until(() => active.Net.Rtt >= 0 && active.Net.Rate > 0, 10);
                Assert.StartsWith("Задержка", active.Net.Describe());

                var close = typeof(MainForm).GetMethod("CloseView", BindingFlags.NonPublic | BindingFlags.Instance);
                // CloseView removes pages, so the list is copied first. Only pages with a Tag are
                // closed, which leaves the untagged first tab.
                _host.OnUi(() => { foreach (var p in tabs.TabPages.Cast<TabPage>().Where(p => p.Tag != null).ToList()) close.Invoke(form, new[] { p.Tag }); });
                Assert.Equal(1, _host.OnUi(() => tabs.TabCount));
            }
            finally { _host.Agent.SessionStarted -= onStart; }
        }

        // The Settings window as a user saves it: permanent password, theme and autostart.
        private void SaveSettings(bool permanent, string theme, bool autostart)
        {
            // Both password boxes receive the same text, which is empty when the permanent
            // password is off. The theme button is found by its caption, and Save is invoked
            // directly, as the dialog's own button would.
            _host.OnUi(() =>
            {
                var f = new SettingsForm(_host.Cfg);
                f.Show();
                Field<CheckBox>(f, "_usePermanent").Checked = permanent;
                Field<TextBox>(f, "_perm1").Text = Field<TextBox>(f, "_perm2").Text = permanent ? "постоянный пароль" : "";
                f.Controls.OfType<FlatButton>().Single(b => b.Text == theme).PerformClick();
                Field<CheckBox>(f, "_autostart").Checked = autostart;
                typeof(SettingsForm).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                f.Close();
            });
        }

        [Fact]
        public void SettingsPermanentPasswordThemeAndAutostart()
        {
            // The light background is recorded first, so the restore in finally can be compared
            // against it.
            var light = _host.OnUi(() => _host.Form.BackColor);
            SaveSettings(true, "Тёмная", true);
            try
            {
                Assert.NotEqual(light, _host.OnUi(() => _host.Form.BackColor));
                Assert.Equal(Theme.Background, _host.OnUi(() => _host.Form.BackColor));
                Assert.True(Autostart.IsRegistered());
                // While the permanent password is on, a key derived from it is accepted by the
                // agent.
                ViewerSession.ConnectAsync(ViewerConfig(), _host.Cfg.Id, Crypto.PasswordKey("постоянный пароль"), null).Result.Disconnect();
            }
            finally { SaveSettings(false, "Светлая", false); }
            Assert.Equal(light, _host.OnUi(() => _host.Form.BackColor));
            Assert.False(Autostart.IsRegistered());
            // After the settings are restored, the same key is refused; Result wraps the failure
            // in an AggregateException.
            Assert.Throws<AggregateException>(() => ViewerSession.ConnectAsync(ViewerConfig(), _host.Cfg.Id, Crypto.PasswordKey("постоянный пароль"), null).Result);
        }

        [Fact]
        public void UpdateCheckWithoutUpdateFindsNothing()
        {
            // A null result means the server offers no update. Replacing then fails, and Wait
            // wraps that failure, so its inner exception carries the server's message.
            Assert.Null(Updater.CheckAsync(_host.Cfg).Result);
            var ex = Assert.Throws<AggregateException>(() => Updater.ReplaceAsync(_host.Cfg, "/tmp/none.exe").Wait()).InnerException;
            Assert.Equal("на сервере нет обновления", ex.Message);
        }
    }
}
