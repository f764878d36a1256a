using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>Настройки: тема, автозагрузка и постоянный пароль.</summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Settings are written back into this object on save, either through SetPermanentPassword
        /// or through Save when the stored password is kept.
        /// </summary>
        private readonly Config _cfg;
        private readonly CheckBox _usePermanent = new CheckBox { Text = "Постоянный пароль (доступ без участия пользователя)", AutoSize = true };
        private readonly TextBox _perm1 = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _perm2 = new TextBox { UseSystemPasswordChar = true };
        private readonly PasswordEye _eye1, _eye2;
        private readonly CheckBox _autostart = new CheckBox { Text = "Запускать при входе в Windows (с правами администратора)", AutoSize = true };
        /// <summary>
        /// The autostart state read when the form opened. Save only calls Register or Unregister
        /// when the checkbox differs from it, so an unchanged box never touches autostart.
        /// </summary>
        private readonly bool _autostartWas;
        /// <summary>
        /// A pending choice. The theme only changes through Theme.SetMode on save, so Cancel leaves
        /// the current mode as it was.
        /// </summary>
        private ThemeMode _theme = Theme.Mode;

        public SettingsForm(Config cfg)
        {
            _cfg = cfg;
            _eye1 = new PasswordEye(_perm1);
            _eye2 = new PasswordEye(_perm2);

            Theme.Apply(this);
            BackColor = Theme.Card;
            Text = "Настройки RaldeVia";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(412, 248);

            int y = 16;
            Controls.Add(Hint("Тема", y + 8));
            var modes = new[] { ThemeMode.System, ThemeMode.Light, ThemeMode.Dark };
            var labels = new[] { "Как в Windows", "Светлая", "Тёмная" };
            var widths = new[] { 116, 84, 84 };
            var choice = new FlatButton[3];
            int cx = 100;
            for (int i = 0; i < 3; i++)
            {
                // Copied into a per-iteration local so each click handler captures its own mode
                // rather than a shared variable.
                var mode = modes[i];
                choice[i] = new FlatButton(labels[i], false)
                {
                    Location = new Point(cx, y),
                    Size = new Size(widths[i], 32),
                    Font = Theme.Base,
                    Checked = mode == _theme,
                };
                choice[i].Click += (s, e) =>
                {
                    _theme = mode;
                    // The three theme buttons act as a radio group: only the clicked one (s) stays
                    // checked.
                    foreach (var b in choice) b.Checked = ReferenceEquals(b, s);
                };
                Controls.Add(choice[i]);
                cx += widths[i] + 6;
            }

            Controls.Add(new Panel { Location = new Point(16, y += 46), Size = new Size(380, 1), BackColor = Theme.Border });

            y += 14;
            _autostartWas = Autostart.IsRegistered();
            _autostart.Checked = _autostartWas;
            _autostart.Location = new Point(16, y);
            Controls.Add(_autostart);

            _usePermanent.Location = new Point(16, y += 34);
            // A non-null PermanentKey means a password is already stored. Its text is never loaded
            // back into the fields.
            _usePermanent.Checked = cfg.PermanentKey != null;
            Controls.Add(_usePermanent);

            Controls.Add(Hint("Пароль", y += 30));
            Controls.Add(Hint("Повтор", y, 211));
            var frame1 = new InputFrame(_perm1, 185, 34) { Location = new Point(16, y += 20) };
            var frame2 = new InputFrame(_perm2, 185, 34) { Location = new Point(211, y) };
            Controls.Add(frame1);
            Controls.Add(frame2);
            // The frames overlap the labels placed just above them, so they are raised to stay on
            // top.
            frame1.BringToFront();
            frame2.BringToFront();
            if (cfg.PermanentKey != null)
                Controls.Add(Hint("Пароль задан. Оставьте поля пустыми, чтобы не менять.", y + 40));

            _usePermanent.CheckedChanged += (s, e) => _perm1.Enabled = _perm2.Enabled = _usePermanent.Checked;
            // Sets the initial enabled state, because CheckedChanged has not fired for the value
            // assigned above.
            _perm1.Enabled = _perm2.Enabled = _usePermanent.Checked;

            Controls.Add(new Panel { Location = new Point(16, y += 72), Size = new Size(380, 1), BackColor = Theme.Border });

            var status = new StatusPill { Location = new Point(16, y += 16) };
            Controls.Add(status);
            var log = Link("Журнал службы", Theme.Accent, y + 2);
            log.Left = 300;
            log.LinkClicked += (s, e) => OpenServiceLog();
            Controls.Add(log);

            Controls.Add(new Panel { Location = new Point(16, y += 40), Size = new Size(380, 1), BackColor = Theme.Border });
            var remove = Link("Удалить RaldeVia…", Theme.Danger, y + 26);
            remove.LinkClicked += (s, e) =>
            {
                var answer = MessageBox.Show(this,
                    "Удалить RaldeVia с этого компьютера?\n\n" +
                    "Будут прерваны все подключения, удалены автозагрузка, настройки, постоянный пароль и история подключений. Программа закроется.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // Abort is the form's signal for uninstall. The caller reads it from ShowDialog;
                // this form deletes nothing itself.
                if (answer == DialogResult.Yes) DialogResult = DialogResult.Abort;
            };
            Controls.Add(remove);

            var save = new FlatButton("Сохранить", true) { Location = new Point(196, y += 16), Width = 110, Height = 36 };
            var cancel = new FlatButton("Отмена", false) { DialogResult = DialogResult.Cancel, Location = new Point(312, y), Width = 84, Height = 36 };
            save.Click += (s, e) => Save();
            Controls.Add(save);
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
            // The height is recomputed from the final y, so the 248 set earlier is only a
            // placeholder. For example, if y ends at 300, the client area becomes 412×352.
            ClientSize = new Size(412, y + 52);
            // Runs after every control has been added so the theme and scaling reach all of them.
            // The eye icons are fitted only after that.
            Theme.Finish(this);
            _eye1.Fit();
            _eye2.Fit();

            var state = SecureDesktop.State();
            status.Set(SecureDesktop.Describe(state), state == ServiceState.Running);
        }

        private void OpenServiceLog()
        {
            var path = SecureDesktop.LogPath;
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "Журнала службы нет: служба на этом компьютере ещё не запускалась.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The path is quoted so a log path that contains spaces reaches notepad as a
                // single argument.
                Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть журнал: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static Label Hint(string text, int y, int x = 16)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Theme.TextMuted, Location = new Point(x, y) };
        }

        private static LinkLabel Link(string text, Color color, int y)
        {
            return new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Font = Theme.Base,
                LinkColor = color,
                ActiveLinkColor = color,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Location = new Point(16, y),
            };
        }

        /// <summary>
        /// All checks run before any change, so a rejected password leaves both autostart and the
        /// config untouched. An autostart failure returns before the password or theme is saved.
        /// </summary>
        private void Save()
        {
            if (_usePermanent.Checked)
            {
                if (_perm1.Text != _perm2.Text)
                {
                    MessageBox.Show(this, "Пароли не совпадают.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // An empty field is allowed here. It means "keep the stored password", which the
                // check below accepts only when one exists.
                if (_perm1.Text.Length > 0 && _perm1.Text.Length < 8)
                {
                    MessageBox.Show(this, "Постоянный пароль должен быть не короче 8 символов.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (_perm1.Text.Length == 0 && _cfg.PermanentKey == null)
                {
                    MessageBox.Show(this, "Введите постоянный пароль.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            if (_autostart.Checked != _autostartWas)
            {
                try
                {
                    if (_autostart.Checked) Autostart.Register();
                    else Autostart.Unregister();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Не удалось изменить автозагрузку: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Unchecked clears the stored password. Checked with text replaces it. Checked and
            // empty keeps the existing key and still saves the config.
            if (!_usePermanent.Checked)
                _cfg.SetPermanentPassword(null);
            else if (_perm1.Text.Length > 0)
                _cfg.SetPermanentPassword(_perm1.Text);
            else
                _cfg.Save();

            if (_theme != Theme.Mode) Theme.SetMode(_theme);
            DialogResult = DialogResult.OK;
        }
    }
}
