using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>Плашки на хосте: сессия идёт (кнопка разрыва) и сессия висит в ожидании возврата.</summary>
    internal sealed class HostBars
    {
        private readonly HostAgent _agent;
        private SessionBarForm _bar;
        private readonly List<Entry> _entries = new List<Entry>();

        public HostBars(HostAgent agent)
        {
            _agent = agent;
            // A resumed session replaces its waiting entry, which also stops that entry's expiry
            // timer.
            agent.SessionStarted += s =>
            {
                if (s.ResumedFrom != null) RemoveWaiting(s.ResumedFrom);
                _entries.Add(new Entry { Session = s, Name = s.ViewerName });
                Update();
            };
            agent.SessionEnded += s =>
            {
                if (_entries.RemoveAll(e => e.Session == s) > 0) Update();
            };
            agent.SessionLost += (s, grace) =>
            {
                var e = new Entry { Ticket = s.Ticket.Id, Name = s.ViewerName };
                // The entry is dropped when the grace period runs out. Grace must fit in an int
                // millisecond count and must be positive for the timer to start.
                e.Expire = new Timer { Interval = (int)grace.TotalMilliseconds };
                e.Expire.Tick += (o, a) => RemoveWaiting(e.Ticket);
                e.Expire.Start();
                _entries.Add(e);
                Update();
            };
            agent.ChatReceived += (s, text) => OnChat(s, text);
        }

        private void RemoveWaiting(string ticket)
        {
            var e = _entries.Find(x => x.Ticket == ticket);
            if (e == null) return;
            e.Expire.Dispose();
            _entries.Remove(e);
            Update();
        }

        /// <summary>
        /// With no entries the bar is closed and discarded, so the next event creates a new bar.
        /// </summary>
        private void Update()
        {
            if (_entries.Count == 0)
            {
                if (_bar != null) _bar.Close();
                _bar = null;
                return;
            }
            var rows = new List<SessionBarForm.Row>();
            foreach (var e in _entries)
            {
                var who = string.IsNullOrEmpty(e.Name) ? "Оператор" : e.Name;
                if (e.Session != null)
                    rows.Add(new SessionBarForm.Row
                    {
                        Name = who, Button = "Отключить",
                        Click = () => System.Threading.Tasks.Task.Run(e.Session.Disconnect),
                    });
                else
                    rows.Add(new SessionBarForm.Row
                    {
                        Name = who, Note = "Связь прервалась", Button = "Не пускать",
                        Click = () => { _agent.RevokeTicket(e.Ticket); RemoveWaiting(e.Ticket); },
                    });
            }

            bool first = _bar == null;
            if (first)
            {
                _bar = new SessionBarForm();
                // Chat is sent to every live session. Waiting entries have no session and are
                // skipped.
                _bar.ChatSend += text => { foreach (var e in _entries) if (e.Session != null) e.Session.SendChat(text); };
            }
            _bar.SetRows(rows);
            // Show is called only when the bar is first created. Later updates just replace the
            // rows.
            if (first) _bar.Show();
        }

        private void OnChat(HostSession from, string text)
        {
            if (_bar == null) return; // пришло поздно — сессию уже закрыли
            _bar.ShowChat(string.IsNullOrEmpty(from.ViewerName) ? "Оператор" : from.ViewerName, text);
        }

        private sealed class Entry
        {
            public HostSession Session;
            public string Ticket;
            public string Name;
            public Timer Expire;
        }
    }
}
