using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace RaldeVia
{
    /// <summary>
    /// Служба RaldeVia для окна UAC, экрана блокировки и Ctrl+Alt+Del: установка при запуске с правами
    /// администратора, удаление, версия файла и запуск ролей службы и помощника (UacServiceHost, HelperServer).
    /// </summary>
    internal static class UacService
    {
        public const string ArgService = "--service";
        public const string ArgHelper = "--helper";

        /// <summary>
        /// The service runs its own copy from the install folder: a SYSTEM service must not run a file
        /// that a user can replace (Downloads, the desktop), and the copy is not locked by the running
        /// program when a newer version installs over it.
        /// </summary>
        public static string ServiceExe { get { return Path.Combine(Autostart.InstallDir, HelperProtocol.ServiceName + ".exe"); } }

        /// <summary>
        /// Если аргументы выбирают роль службы или помощника, она выполняется здесь и возвращается true.
        /// </summary>
        public static bool RunRole(string[] args)
        {
            if (args.Length == 0)
                return false;
            if (args[0] == ArgService)
            {
                // (Mono) ServiceBase.Run only prints "Use mono-service" and returns.
                try { ServiceBase.Run(new UacServiceHost()); }
                catch (Exception ex) { ServiceLog.Write("service", "не запустилась: " + ex.Message); }
                return true;
            }
            if (args[0] == ArgHelper)
            {
                // The service passes its own process id, so the helper ends together with it.
                int parent;
                HelperServer.Run(args.Length > 1 && int.TryParse(args[1], out parent) ? parent : 0);
                return true;
            }
            return false;
        }

        /// Версия файла из его ресурса версии (FileVersionInfo читает PE и под Mono)
        public static Version FileVersion(string path)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // A file without a version resource gives all zeros; the assembly version is the fallback.
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
                return System.Reflection.AssemblyName.GetAssemblyName(path).Version;
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// Вызывается из Main при каждом запуске. Без прав администратора ничего не делает; иначе ставит
        /// копию службы, если её нет или она старее, и запускает службу. Never throws: where the service
        /// manager cannot be used, the program simply starts without the service.
        /// </summary>
        public static void InstallIfNeeded()
        {
            try
            {
                if (!IsElevated())
                    return;
                string self = typeof(UacService).Assembly.Location;
                // Null: the service manager does not know the service. (Mono) This throws
                // NotImplementedException, and the catch below ends the attempt before any change.
                ServiceControllerStatus? status = Status();
                bool copy = !File.Exists(ServiceExe) || FileVersion(ServiceExe) < FileVersion(self);
                if (copy && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(ServiceExe), StringComparison.OrdinalIgnoreCase))
                {
                    // A running service (and its helper) holds the file open.
                    if (status != null) Stop();
                    Directory.CreateDirectory(Autostart.InstallDir);
                    File.Copy(self, ServiceExe, true);
                    // (Mono) the .config holds the dllmap entries; Windows needs it for the runtime line.
                    if (File.Exists(self + ".config"))
                        File.Copy(self + ".config", ServiceExe + ".config", true);
                    ServiceLog.Write("install", "скопирована версия " + FileVersion(ServiceExe));
                }
                if (status == null || copy)
                {
                    // sc.exe reads binPath= as one argument; the quotes around the path go in escaped.
                    string bin = "\\\"" + ServiceExe + "\\\" " + ArgService;
                    Sc((status == null ? "create " : "config ") + HelperProtocol.ServiceName +
                       " binPath= \"" + bin + "\" start= auto obj= LocalSystem DisplayName= \"RaldeVia UAC\"");
                    AllowSoftwareSas();
                }
                using (var sc = new ServiceController(HelperProtocol.ServiceName))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        ServiceLog.Write("install", "служба запущена");
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceLog.Write("install", "служба не установлена: " + ex.Message);
            }
        }

        /// Остановить и удалить службу и её копию
        public static void Remove()
        {
            try { Stop(); } catch { }
            // 1060: there was no such service; anything else still lets the files go below.
            try { Sc("delete " + HelperProtocol.ServiceName); } catch { }
            foreach (string file in new[] { ServiceExe, ServiceExe + ".config" })
            {
                try { File.Delete(file); } catch { }
            }
        }

        /// Запись программы в списке установленных программ (не MSI: те убирает msiexec)
        public static void RemoveArpEntry()
        {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RaldeVia";
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        hklm.DeleteSubKeyTree(key, false);
                }
                catch { }
            }
            // A per-user install keeps its entry under HKCU.
            try { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
            catch { }
        }

        /// <summary>
        /// Запуск программы Windows (sc.exe, schtasks.exe) без окна; код выхода, текст — её вывод.
        /// </summary>
        internal static int Tool(string exe, string args, out string output)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                // Both streams are read at once, so neither full buffer can stall the tool.
                Task<string> err = p.StandardError.ReadToEndAsync();
                string outText = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(30000))
                {
                    try { p.Kill(); } catch { }
                    throw new System.TimeoutException(exe + " не завершился за 30 секунд");
                }
                output = (outText + err.Result).Trim();
                return p.ExitCode;
            }
        }

        private static void Sc(string args)
        {
            string output;
            int exit = Tool("sc.exe", args, out output);
            // 1060 = ERROR_SERVICE_DOES_NOT_EXIST, which is what delete wants anyway.
            if (exit != 0 && !(exit == 1060 && args.StartsWith("delete ")))
                throw new InvalidOperationException("sc " + args.Split(' ')[0] + ": " + output);
        }

        private static ServiceControllerStatus? Status()
        {
            using (var sc = new ServiceController(HelperProtocol.ServiceName))
            {
                try { return sc.Status; }
                catch (InvalidOperationException) { return null; }   // служба не зарегистрирована
            }
        }

        private static void Stop()
        {
            using (var sc = new ServiceController(HelperProtocol.ServiceName))
            {
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return;
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }
        }

        /// <summary>
        /// SendSAS from a service works only when the SoftwareSASGeneration policy allows services
        /// (1) or services and applications (3). A value already set by an administrator is kept.
        /// </summary>
        private static void AllowSoftwareSas()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            {
                object value = key.GetValue("SoftwareSASGeneration");
                if (!(value is int) || (int)value == 0)
                    key.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);
            }
        }

        private static bool IsElevated()
        {
            // With UAC on, an unelevated administrator's token leaves the Administrators group out.
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
