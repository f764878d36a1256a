using System;
using System.Threading;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>Точка входа: служебные роли, уборка после обновления, главное окно и агент хоста.</summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // A service or helper role started with its own arguments runs instead of the window.
            if (UacService.RunRole(args)) return;
            // Only the copy started by the updater has an .old file of its predecessor to remove.
            if (Array.IndexOf(args, Updater.ArgUpdated) >= 0) Updater.CleanupOld();
            FileTransfer.CleanupOld();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var cfg = Config.Load();
            UacService.InstallIfNeeded();

            var form = Create(cfg);
            try { Application.Run(form); }
            finally { form.Agent.Dispose(); }   // связь с сервером и сеансы хоста закрываем при выходе
        }

        /// <summary>
        /// Главное окно с настоящими классами, без цикла сообщений: буфер обмена, агент хоста,
        /// плашки сеансов; агент уже запущен. Вызывать на UI-потоке. Агент освобождает вызывающий
        /// (<see cref="MainForm.Agent"/>).
        /// </summary>
        internal static MainForm Create(Config cfg)
        {
            // HostAgent captures SynchronizationContext.Current to raise its events; the WinForms
            // context is installed here so that this holds before any window exists.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var clipboard = new ClipboardMonitor();
            var agent = new HostAgent(cfg, clipboard);
            var form = new MainForm(cfg, agent, clipboard);
            new HostBars(agent);               // живёт подписками на события агента
            agent.Start();
            return form;
        }
    }
}
