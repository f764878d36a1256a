using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace RaldeVia
{
    /// <summary>
    /// Служба (роль --service, LocalSystem, сеанс 0): держит помощника запущенным в активном сеансе
    /// консоли и по его событию вызывает SendSAS. Session 0 has no access to the user's screen, so the
    /// helper is started there as SYSTEM with the session id of the console changed in its token.
    /// </summary>
    internal sealed class UacServiceHost : ServiceBase
    {
        private const uint NoSession = 0xFFFFFFFF;
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001, TOKEN_DUPLICATE = 0x0002, TOKEN_QUERY = 0x0008,
            TOKEN_ADJUST_DEFAULT = 0x0080, TOKEN_ADJUST_SESSIONID = 0x0100, MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
        private const uint CREATE_NO_WINDOW = 0x08000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr result);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr token, int cls, ref uint value, int length);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment,
            string directory, ref STARTUPINFO startup, out PROCESS_INFORMATION info);
        /// <summary>
        /// FALSE: the caller is a service. Works only when the SoftwareSASGeneration policy allows
        /// services (UacService sets it at install).
        /// </summary>
        [DllImport("sas.dll")] private static extern void SendSAS(bool asUser);

        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _worker;
        private Process _helper;
        private uint _helperSession = NoSession;
        private string _lastError;

        public UacServiceHost()
        {
            ServiceName = HelperProtocol.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            ServiceLog.Write("service", "запущена, версия " + UacService.FileVersion(typeof(UacServiceHost).Assembly.Location));
            _worker = new Thread(Watch) { IsBackground = true, Name = "helper watch" };
            _worker.Start();
        }

        protected override void OnStop()
        {
            _stop.Set();
            if (_worker != null) _worker.Join(10000);
            StopHelper();
            ServiceLog.Write("service", "остановлена");
        }

        protected override void OnShutdown() { OnStop(); }

        /// Раз в 2 секунды сверяет помощника с сеансом консоли; между проверками ждёт остановки или SAS
        private void Watch()
        {
            // Created here under SYSTEM: only SYSTEM and administrators can open it, so only the
            // helper (SYSTEM too) can ask for Ctrl+Alt+Del.
            using (var sas = new EventWaitHandle(false, EventResetMode.AutoReset, HelperProtocol.SasEventName))
            {
                var waits = new WaitHandle[] { _stop, sas };
                while (true)
                {
                    KeepHelper();
                    int which = WaitHandle.WaitAny(waits, 2000);
                    if (which == 0)
                        return;
                    if (which == 1)
                    {
                        try
                        {
                            SendSAS(false);
                            ServiceLog.Write("service", "Ctrl+Alt+Del (SendSAS)");
                        }
                        catch (Exception ex) { ServiceLog.Write("service", "SendSAS: " + ex.Message); }
                    }
                }
            }
        }

        private void KeepHelper()
        {
            uint session = WTSGetActiveConsoleSessionId();
            if (_helper != null && !_helper.HasExited && session == _helperSession)
                return;
            StopHelper();
            // No session is attached to the console while users are being switched.
            if (session == NoSession)
                return;
            try
            {
                _helper = Launch(session);
                _helperSession = session;
                _lastError = null;
                ServiceLog.Write("service", "помощник запущен в сеансе " + session + " (pid " + _helper.Id + ")");
            }
            catch (Exception ex)
            {
                // Retried every 2 seconds; the same failure is logged once.
                if (ex.Message != _lastError)
                    ServiceLog.Write("service", "помощник не запущен: " + ex.Message);
                _lastError = ex.Message;
            }
        }

        private void StopHelper()
        {
            if (_helper == null)
                return;
            try
            {
                if (!_helper.HasExited) _helper.Kill();
            }
            catch { }
            _helper.Dispose();
            _helper = null;
            _helperSession = NoSession;
        }

        /// Этот же файл с --helper: SYSTEM, но в сеансе консоли и на её winsta0
        private static Process Launch(uint session)
        {
            IntPtr token = IntPtr.Zero, primary = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY |
                        TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID, out token) ||
                    !DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary) ||
                    // Needs SeTcbPrivilege, which LocalSystem holds.
                    !SetTokenInformation(primary, TokenSessionId, ref session, sizeof(uint)))
                    throw new Win32Exception();
                string exe = typeof(UacServiceHost).Assembly.Location;
                // CreateProcessW may write into the command line, so it gets a buffer of its own.
                var command = new StringBuilder("\"" + exe + "\" " + UacService.ArgHelper + " " + Process.GetCurrentProcess().Id);
                var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                PROCESS_INFORMATION info;
                if (!CreateProcessAsUser(primary, null, command, IntPtr.Zero, IntPtr.Zero, false, CREATE_NO_WINDOW,
                        IntPtr.Zero, Path.GetDirectoryName(exe), ref startup, out info))
                    throw new Win32Exception();
                try { return Process.GetProcessById(info.dwProcessId); }
                finally
                {
                    // Closed only after GetProcessById: the open handle keeps the id from being reused.
                    CloseHandle(info.hThread);
                    CloseHandle(info.hProcess);
                }
            }
            finally
            {
                if (primary != IntPtr.Zero) CloseHandle(primary);
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }
}
