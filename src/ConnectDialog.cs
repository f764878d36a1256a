/*
 * Collects a nine-digit ID and a password and opens a ViewerSession to the remote host. Check
 * first probes the host with ViewerSession.ReachAsync, keeps the result in _reached and only then
 * enables the password field; ConnectAsync later receives that probe result. Any edit to the ID
 * disposes the pending probe, and the _check counter discards answers from probes that were
 * overtaken. If a password is saved for the ID, ConnectSaved tries it once before asking the user.
 * A successful login sets Session and closes with OK; closing any other way sets _cancelled, so
 * late async results disconnect or dispose themselves.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RaldeVia.Protocol;

namespace RaldeVia
{
    // Диалог подключения: ID и пароль. Запомненный пароль подтягивается по выбранному ID.
    // Пока хост не ответил на пробный заход, поле пароля недоступно.
    internal sealed class ConnectDialog : Form
    {
        private readonly SuggestTextBox _id = new SuggestTextBox { Font = Theme.Input };
        private readonly TextBox _pwd = new TextBox { UseSystemPasswordChar = true, Font = Theme.Input };
        private readonly CheckBox _remember = new CheckBox { Text = "Запомнить пароль", AutoSize = true };
        private readonly Label _error = new Label { AutoSize = false, Width = 300, Height = 36, ForeColor = Theme.Danger };
        private readonly FlatButton _ok = new FlatButton("Подключиться", true) { Width = 140, Height = 36 };
        private readonly Config _cfg;
        private readonly PasswordEye _eye;
        /// <summary>
        /// Shown once the password field becomes available, then cleared so it appears only once.
        /// </summary>
        private string _notice;               // почему прежняя попытка не удалась
        /// <summary>
        /// _savedTried limits the saved-password attempt to one per dialog; _busy stops Connect
        /// from running again while a login is awaiting.
        /// </summary>
        private bool _savedTried, _busy;
        private bool _cancelled;
        private ViewerSession.Reached _reached; // результат пробного захода к хосту
        private int _check;                    // какая адресная проверка сейчас последняя
        private bool _autoConnect;              // пароль передан заранее — войти сразу

        public ViewerSession Session { get; private set; }

        public ConnectDialog(Config cfg, string presetId, ViewerSession.Reached reached = null, string notice = null, string password = null)
        {
            _cfg = cfg;
            _reached = reached;
            _notice = notice;
            _eye = new PasswordEye(_pwd);
            // A notice means a previous attempt already failed, so the automatic saved-password
            // try is skipped and the remember box starts checked.
            _savedTried = _remember.Checked = notice != null;
            Theme.Apply(this);
            BackColor = Theme.Card;
            Text = "Подключение";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            int y = 12;
            // A password handed in up front makes the dialog log in as soon as the probe succeeds,
            // in OnShown or at the end of Check.
            if (password != null) { _pwd.Text = password; _autoConnect = true; }
            if (presetId == null)
            {
                Controls.Add(new Label { Text = "ID", AutoSize = true, ForeColor = Theme.TextMuted, Location = new Point(16, y) });
                AddField(new InputFrame(_id, 300, 40) { Location = new Point(16, y + 20) });
                var suggest = new IdSuggest(_id);
                suggest.Chosen += _ => Check();
                // Every edit drops the probe and locks the password, and a new probe starts only
                // when the normalized text is a valid ID, for example when the ninth digit is
                // typed.
                _id.TextChanged += (s, e) =>
                {
                    DropReached();
                    _pwd.Enabled = false;
                    _error.Text = "";
                    if (Wire.IsValidId(Wire.NormalizeId(_id.Text))) Check();
                };
                _pwd.Enabled = false;
                var qrPaste = new QrPasteButton(_id);
                new ToolTip().SetToolTip(qrPaste, "Распознать ID и пароль с фото: скопируйте фото от клиента и нажмите");
                qrPaste.Recognized += found =>
                {
                    if (found.Password != null) { _pwd.Text = found.Password; _autoConnect = true; }
                    string shown = Wire.FormatId(found.Id);
                    // Assigning the same text raises no TextChanged, so when the recognized ID is
                    // already shown the probe is started directly.
                    if (_id.Text == shown) Check(); else _id.Text = shown;
                };
                Shown += (s, e) => qrPaste.Fit();
                y += 74;
            }
            else
            {
                Text = "Подключение к " + Wire.FormatId(presetId);
                _id.Text = Wire.FormatId(presetId);
                if (reached == null) _pwd.Enabled = false;     // дождёмся, пока хост ответит на замер
            }

            Controls.Add(new Label { Text = "Пароль", AutoSize = true, ForeColor = Theme.TextMuted, Location = new Point(16, y) });
            AddField(new InputFrame(_pwd, 300, 40) { Location = new Point(16, y + 20) });
            _remember.Location = new Point(16, y + 70);
            Controls.Add(_remember);
            _error.Location = new Point(16, y + 98);
            Controls.Add(_error);

            // y is 12 without the ID row and 86 with it, so every control below shifts by the same
            // 74 pixels.
            ClientSize = new Size(332, y + 190);
            _ok.Location = new Point(86, y + 140);
            var cancel = new FlatButton("Отмена", false)
            {
                DialogResult = DialogResult.Cancel,
                Location = new Point(232, y + 140),
                Width = 84, Height = 36,
            };
            _ok.Click += (s, e) => Connect();
            Controls.Add(_ok);
            Controls.Add(cancel);
            AcceptButton = _ok;
            CancelButton = cancel;
            Theme.Finish(this);
            _eye.Fit();
        }

        // поле в рамке темы, поверх прочих элементов
        private void AddField(InputFrame field)
        {
            Controls.Add(field);
            field.BringToFront();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus goes to the password when the ID is preset, otherwise to the ID box.
            if (_id.Text.Length > 0) _pwd.Focus(); else _id.Focus();
            _pwd.Select();
            // A known ID without a probe result starts the probe; a probe given by the caller plus
            // a preset password logs in at once.
            if (!_pwd.Enabled && _id.Text.Length > 0) Check();
            else if (_autoConnect && _pwd.Enabled) { _autoConnect = false; Connect(); }
        }

        // Хосту ещё не подали знака: проверяем, что ID найден и что машина жива.
        // Устаревшие проверки отбрасываются.
        private async void Check()
        {
            // These checks run before any network call, so a bad or own ID only shows an error.
            string id = Wire.NormalizeId(_id.Text);
            if (!Wire.IsValidId(id)) { ShowError("ID должен состоять из 9 цифр."); return; }
            if (id == _cfg.Id) { ShowError("Это ID вашего компьютера."); return; }

            // Each probe takes a new number before awaiting; if another Check starts meanwhile,
            // this number is no longer the latest when the await returns.
            int check = ++_check;
            DropReached();
            _pwd.Enabled = false;
            _error.ForeColor = Theme.TextMuted;
            _error.Text = "Проверка связи с " + Wire.FormatId(id) + "…";
            ViewerSession.Reached reached = null;
            string problem = null;
            try { reached = await ViewerSession.ReachAsync(_cfg, id); }
            catch (Exception ex) { problem = RelayConnector.Describe(ex); }

            // A stale, cancelled or closed-dialog result is disposed here, because nothing else
            // will take ownership of it.
            if (check != _check || IsDisposed || _cancelled)
            {
                if (reached != null) reached.Dispose();
                return;
            }
            // On failure the password stays disabled and focus returns to the ID so the user can
            // correct it.
            if (problem != null) { ShowError(problem); _id.Focus(); return; }

            _reached = reached;
            // The saved password is tried only once, and not when a password was supplied for
            // auto-login.
            if (!_savedTried && !_autoConnect && SavedPasswords.Has(id))
            { _savedTried = true; ConnectSaved(id); return; }

            _pwd.Enabled = true;
            _error.Text = "";
            // The auto-connect flag is cleared before Connect so a later probe does not log in
            // again by itself.
            if (_autoConnect) { _autoConnect = false; Connect(); return; }
            if (_notice != null) { ShowError(_notice); _notice = null; }
            _pwd.Focus();
        }

        // Пробуем войти сохранённым паролем. Сработает — диалог закрывается;
        // не подойдёт — проверка связи запускается заново, и показывается причина.
        private async void ConnectSaved(string id)
        {
            _busy = true;
            _ok.Enabled = _id.Enabled = false;
            _error.ForeColor = Theme.TextMuted;
            _error.Text = "Подключение…";
            // The probe moves to a local, so DropReached from an ID edit or the closing form
            // cannot dispose it while ConnectAsync is using it.
            var reached = _reached; _reached = null;
            try
            {
                var session = await ViewerSession.ConnectAsync(_cfg, id, SavedPasswords.Get(id), reached);
                // If the user closed the dialog during the await, the new session is disconnected
                // instead of returned.
                if (_cancelled) { session.Disconnect(); return; }
                Session = session;
                DialogResult = DialogResult.OK;
            }
            catch (UnauthorizedAccessException ex) { _notice = SavedRejected(id, ex); }
            catch (Exception ex) { ShowError("Не удалось подключиться: " + RelayConnector.Describe(ex)); }
            finally
            {
                _busy = false;
                // Controls are re-enabled only while the form still exists, because this runs
                // after an await.
                if (!IsDisposed) _ok.Enabled = _id.Enabled = true;
            }
            // After a rejected saved password the probe runs again; since _savedTried is now set,
            // it enables manual entry and shows _notice.
            if (_notice != null && !IsDisposed && !_cancelled) Check();
        }

        internal static string SavedRejected(string id, UnauthorizedAccessException ex)
        {
            // Only the exact WrongPassword message removes the stored password; any other denial
            // message is returned unchanged and the saved key is kept.
            if (ex.Message != SavedPasswords.WrongPassword) return ex.Message;
            SavedPasswords.Forget(id);
            return "Сохранённый пароль не подошёл — возможно, его сменили. Введите пароль заново.";
        }

        private void DropReached()
        {
            // Disposes the probe result held by the dialog and clears the field, so it is never
            // disposed twice.
            if (_reached != null) _reached.Dispose();
            _reached = null;
        }

        private async void Connect()
        {
            // Repeated OK clicks during a login are ignored.
            if (_busy) return;
            // While the host has not answered, OK starts the probe instead of logging in.
            if (!_pwd.Enabled) { Check(); return; }
            string id = Wire.NormalizeId(_id.Text);
            if (!Wire.IsValidId(id)) { _error.Text = "ID должен состоять из 9 цифр."; return; }
            if (id == _cfg.Id) { _error.Text = "Это ID вашего компьютера."; return; }
            if (_pwd.Text.Length == 0) { _error.Text = "Введите пароль."; _pwd.Focus(); return; }

            _busy = true;
            _id.Enabled = _pwd.Enabled = _ok.Enabled = false;
            _error.ForeColor = Theme.TextMuted;
            _error.Text = "Подключение…";
            var reached = _reached; _reached = null;
            try
            {
                // The text is turned into a key with Crypto.PasswordKey; that key is both sent
                // and, if chosen, stored.
                byte[] hash = Crypto.PasswordKey(_pwd.Text);
                var session = await ViewerSession.ConnectAsync(_cfg, id, hash, reached);
                if (_cancelled) { session.Disconnect(); return; }
                // запоминаем только после успешного входа, чтобы не сохранить неверный пароль
                if (_remember.Checked) SavedPasswords.Save(id, hash);
                else SavedPasswords.Forget(id);
                Session = session;
                DialogResult = DialogResult.OK;
            }
            catch (UnauthorizedAccessException ex) { ShowError(ex.Message); _pwd.SelectAll(); }
            catch (Exception ex) { ShowError("Не удалось подключиться: " + RelayConnector.Describe(ex)); }
            finally
            {
                _busy = false;
                // The probe is disposed here only when no session was produced.
                if (reached != null && Session == null) reached.Dispose();
                if (!IsDisposed) _id.Enabled = _pwd.Enabled = _ok.Enabled = true;
            }
        }

        private void ShowError(string text)
        {
            // Async callers can finish after the form closed, so a disposed form shows nothing.
            if (IsDisposed) return;
            _error.ForeColor = Theme.Danger;
            _error.Text = text;
            _pwd.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Any close except a successful login counts as cancel, so pending Check, Connect and
            // ConnectSaved calls drop or disconnect their results.
            if (DialogResult != DialogResult.OK) _cancelled = true;
            DropReached();
            base.OnFormClosed(e);
        }
    }
}
