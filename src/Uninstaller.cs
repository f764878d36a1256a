/*
 * Removes the program's traces from the machine. RemoveEverything first uninstalls matching MSI
 * packages, then the service, its uninstall entry, autostart, the per-user registry key and data
 * and temp folders, and finally the install folder. Most steps catch their own exceptions so one
 * failure does not stop the rest. MsiProducts finds product codes by scanning the 64-bit and
 * 32-bit Uninstall registry views for a matching display name and publisher. RemoveMsi runs
 * msiexec for each code and deletes the leftover uninstall entry through RemoveArpKey when msiexec
 * fails.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace RaldeVia
{
    internal static class Uninstaller
    {
        /// <summary>
        /// Passed to MoveFileEx with a null new name, this registers the path for deletion at the
        /// next restart instead of moving it.
        /// </summary>
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string newName, int flags);

        /// Убрать всё, что оставила программа
        public static void RemoveEverything()
        {
            // Not wrapped in try, so an exception from starting msiexec ends RemoveEverything
            // before any later step runs.
            RemoveMsi();
            try { UacService.Remove(); } catch { }
            try { UacService.RemoveArpEntry(); } catch { }
            try { Autostart.Unregister(); } catch { }
            // The false argument makes a missing key a no-op rather than an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\RaldeVia", false); }
            catch { }
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (string path in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeVia"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVia"),
                FileTransfer.TempRoot,
                Path.Combine(windir, "Temp", "RaldeVia"),
                Path.Combine(windir, "SystemTemp", "RaldeVia") })
            {
                // Each folder is deleted recursively only if it exists, and a failure on one does
                // not stop the others.
                try
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                }
                catch { }
            }
            RemoveInstallDir();
        }

        /// Если папку установки не удалить целиком — файлы и папки по одному,
        /// а занятые удаляются при перезагрузке
        private static void RemoveInstallDir()
        {
            string dir = Autostart.InstallDir;
            if (!Directory.Exists(dir))
                return;
            try
            {
                // A recursive delete fails as a whole if any file inside is locked, which leads to
                // the item-by-item fallback below.
                Directory.Delete(dir, true);
                return;
            }
            catch { }
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // A file that cannot be deleted now, for example because it is in use, is queued
                // for deletion at reboot.
                try { File.Delete(file); }
                catch
                {
                    MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
            }
            string[] dirs = Directory.GetDirectories(dir, "*", SearchOption.AllDirectories);
            // Sorting by length, longest first, puts every subfolder before its parent, because a
            // child path is always longer. For example, dir\a\b is removed before dir\a, since a
            // non-recursive Directory.Delete needs an empty folder.
            Array.Sort(dirs, (a, b) => b.Length.CompareTo(a.Length));
            foreach (string sub in dirs)
            {
                try { Directory.Delete(sub); }
                catch { MoveFileEx(sub, null, MOVEFILE_DELAY_UNTIL_REBOOT); }
            }
            // The root goes last, after its contents have been removed or queued.
            try { Directory.Delete(dir); }
            catch { MoveFileEx(dir, null, MOVEFILE_DELAY_UNTIL_REBOOT); }
        }

        /// Удаляет установленные MSI-пакеты программы через msiexec /x
        public static void RemoveMsi()
        {
            foreach (string code in MsiProducts())
            {
                Guid productCode;
                // Non-GUID names are skipped, so only a well-formed product code is placed on the
                // msiexec command line.
                if (!Guid.TryParse(code, out productCode)) continue;
                // /qn runs without UI, /norestart suppresses a reboot, and
                // MSIRESTARTMANAGERCONTROL=Disable keeps Restart Manager from closing running
                // applications.
                var psi = new ProcessStartInfo("msiexec.exe", "/x " + code + " /qn /norestart " +
                    "MSIRESTARTMANAGERCONTROL=Disable")
                {
                    UseShellExecute = false, CreateNoWindow = true
                };
                int exit;
                using (var p = Process.Start(psi))
                {
                    // Waits at most 120000 ms (2 minutes). On timeout the package is skipped, and
                    // its uninstall entry is left in place.
                    if (!p.WaitForExit(120000)) continue;
                    exit = p.ExitCode;
                }
                // 0 — удалено, 3010/1641 — удалится при перезагрузке;
                // иначе запись из списка программ убирается вручную
                if (exit != 0 && exit != 3010 && exit != 1641)
                    RemoveArpKey(code);
            }
        }

        /// Запись в списке установленных программ, которую msiexec не убрал
        private static void RemoveArpKey(string code)
        {
            // 64-bit and 32-bit uninstall entries live in separate registry views, so both are
            // cleared.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        hklm.DeleteSubKeyTree(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + code, false);
                }
                catch { }
            }
        }

        /// Коды продукта по издателю и названию, а не по зашитому коду
        public static List<string> MsiProducts()
        {
            var result = new List<string>();
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // A registry error in one view is ignored, and codes found in the other view are
                // still returned.
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var root = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (root == null) continue;
                        foreach (string code in root.GetSubKeyNames())
                        {
                            // MSI product codes are brace-wrapped GUIDs. The Contains check keeps
                            // a code that appears in both views from being listed twice.
                            if (!code.StartsWith("{") || result.Contains(code)) continue;
                            using (var key = root.OpenSubKey(code))
                            {
                                // Both values must match exactly and case-sensitively. A missing
                                // or non-string value becomes null and fails the test.
                                if (key != null &&
                                    key.GetValue("DisplayName") as string == "RaldeVia" &&
                                    key.GetValue("Publisher") as string == "Northwind Labs")
                                    result.Add(code);
                            }
                        }
                    }
                }
                catch { }
            }
            return result;
        }
    }
}
