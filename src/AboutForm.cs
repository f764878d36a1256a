using System;
using System.Drawing;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>О программе: версия, проверка обновлений, установка обновления.</summary>
    internal sealed class AboutForm : Form
    {
        private readonly Config _cfg;
        /// <summary>
        /// Called at install time, so the number of connections is current when the confirmation is
        /// shown.
        /// </summary>
        private readonly Func<int> _connections;
        private readonly Label _status = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Text = "Проверяем обновления…" };
        private readonly FlatButton _update = new FlatButton("Обновить", true) { Width = 120, Height = 36, Enabled = false };
        private readonly FlatButton _close = new FlatButton("Закрыть", false) { DialogResult = DialogResult.Cancel, Width = 100, Height = 36 };
        /// <summary>
        /// True while an install is in progress. OnFormClosing uses it to block user-initiated
        /// closes.
        /// </summary>
        private bool _busy;

        public AboutForm(Config cfg, Func<int> connections)
        {
            _cfg = cfg;
            _connections = connections;
            Theme.Apply(this);
            BackColor = Theme.Card;
            Text = "О программе";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            Controls.Add(new LogoBox { Location = new Point(16, 18), Size = new Size(48, 48) });
            Controls.Add(new Label { Text = "RaldeVia", Font = Theme.Title, AutoSize = true, Location = new Point(76, 16) });
            Controls.Add(new Label { Text = "Версия " + Updater.Current, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(77, 46) });

            _status.Location = new Point(16, 86);
            _status.Size = new Size(328, 40);
            Controls.Add(_status);
            _update.Location = new Point(138, 134);
            _close.Location = new Point(264, 134);
            _update.Click += (s, e) => Install();
            Controls.Add(_update);
            Controls.Add(_close);
            CancelButton = _close;
            ClientSize = new Size(380, 186);
            Theme.Finish(this);
        }

        /// <summary>
        /// async void is used because this is an event override. The form may be closed while the
        /// check is awaited, so IsDisposed is tested before touching any controls.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                var latest = await Updater.CheckAsync(_cfg);
                if (IsDisposed) return;
                // A null result means there is no newer version. In that case the Update button
                // stays disabled.
                if (latest == null)
                {
                    _status.Text = "Установлена последняя версия.";
                    return;
                }
                _status.Text = "Доступна версия " + latest + ".";
                _status.ForeColor = Theme.Text;
                _update.Enabled = true;
                AcceptButton = _update;
            }
            catch (Exception ex)
            {
                if (!IsDisposed) _status.Text = "Не удалось проверить обновления: " + RelayConnector.Describe(ex) + ".";
            }
        }

        private async void Install()
        {
            int active = _connections();
            // Confirmation is asked only when sessions are active. With zero connections the
            // install starts straight away.
            if (active > 0 && MessageBox.Show(this, "Обновить RaldeVia? Программа перезапустится, подключения (" + active + ") будут прерваны.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _busy = true;
            _update.Enabled = _close.Enabled = false;
            _status.ForeColor = Theme.Text;
            _status.Text = "Скачиваем и проверяем обновление…";
            try
            {
                await Updater.InstallAsync(_cfg);
                // Yes tells the caller that the update was installed. The form does not restart
                // the program itself.
                DialogResult = DialogResult.Yes;
            }
            catch (Exception ex)
            {
                _status.ForeColor = Theme.Danger;
                _status.Text = "Не удалось обновить: " + RelayConnector.Describe(ex) + ".";
                // After a failure both buttons are re-enabled so the user can retry or close.
                _update.Enabled = _close.Enabled = true;
            }
            _busy = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user closes are blocked while installing. Closes from Windows shutdown or from
            // code still go through.
            if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
