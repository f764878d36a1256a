using System;
using System.IO;

namespace RaldeVia
{
    /// <summary>
    /// Запуск RaldeVia при входе в Windows с правами администратора: задача планировщика с наивысшими
    /// правами (ключ Run не может поднять права без окна UAC). schtasks.exe itself needs an elevated
    /// caller to create such a task; its message becomes the exception text that the settings show.
    /// </summary>
    internal static class Autostart
    {
        private const string TaskName = "RaldeVia";

        /// <summary>Папка установки: Program Files\RaldeVia.</summary>
        public static string InstallDir
        {
            get
            {
                // (Mono) ProgramFiles is "" on Linux, and Path.Combine("", "RaldeVia") is a relative
                // folder that the uninstaller would delete in the current directory.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (root.Length == 0) root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (root.Length == 0) root = Path.GetTempPath();
                return Path.Combine(root, "RaldeVia");
            }
        }

        public static bool IsRegistered()
        {
            string output;
            // schtasks /Query exits with 1 when there is no task of that name.
            return UacService.Tool("schtasks.exe", "/Query /TN " + TaskName, out output) == 0;
        }

        public static void Register()
        {
            // The task starts this very file; the user it runs for is the one who ticks the box.
            string exe = typeof(Autostart).Assembly.Location;
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            Run("/Create /F /TN " + TaskName + " /SC ONLOGON /RL HIGHEST /IT /RU \"" + user +
                "\" /TR \"\\\"" + exe + "\\\"\"");
        }

        public static void Unregister()
        {
            if (IsRegistered())
                Run("/Delete /F /TN " + TaskName);
        }

        private static void Run(string args)
        {
            string output;
            if (UacService.Tool("schtasks.exe", args, out output) != 0)
                throw new InvalidOperationException(output.Length > 0 ? output : "schtasks.exe " + args.Split(' ')[0]);
        }
    }
}
