/*
 * Reports the mandatory integrity level of a window's owning process, or of the current process,
 * as the last sub-authority of the token's integrity SID. Of climbs from a window to its root
 * ancestor, finds the owning process, opens it for limited query and hands the handle to
 * OfProcess, which reads the token's label. Every failure along the way yields -1.
 */
using System;
using System.Runtime.InteropServices;

namespace RaldeVia
{
    /// <summary>
    /// Which side a window belongs to, as its integrity label says. -1 means the
    /// process could not be read at all.
    /// </summary>
    internal static class WindowIntegrity
    {
        public const int High = 0x3000;
        public const int System = 0x4000;

        /// <summary>
        /// This is computed once from the current-process pseudo-handle, which needs no
        /// CloseHandle.
        /// </summary>
        public static readonly int Own = OfProcess(GetCurrentProcess());

        private const uint GA_ROOT = 2;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x8;
        private const int TokenIntegrityLevel = 25;

        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int length, out int returned);
        [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
        [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);

        public static int Of(IntPtr hwnd)
        {
            // WindowFromPoint can return a child; the label that matters is the top-level one.
            uint pid;
            // A null window, or a root window whose owner cannot be found, returns -1 before any
            // process is opened.
            if (hwnd == IntPtr.Zero || GetWindowThreadProcessId(GetAncestor(hwnd, GA_ROOT), out pid) == 0)
                return -1;
            var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return -1;
            // The process handle is closed even when OfProcess returns early.
            try { return OfProcess(process); }
            finally { CloseHandle(process); }
        }

        private static int OfProcess(IntPtr process)
        {
            IntPtr token;
            if (!OpenProcessToken(process, TOKEN_QUERY, out token)) return -1;
            try
            {
                int length;
                // The first call only asks for the buffer size, so its return value is ignored; a
                // size of zero or less means the query failed.
                GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out length);
                if (length <= 0) return -1;
                var buf = Marshal.AllocHGlobal(length);
                try
                {
                    if (!GetTokenInformation(token, TokenIntegrityLevel, buf, length, out length)) return -1;
                    // The buffer starts with a TOKEN_MANDATORY_LABEL whose first field points to
                    // the label SID inside this same buffer, so the SID must be read before the
                    // buffer is freed.
                    var sid = Marshal.ReadIntPtr(buf);
                    int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    // For a high-integrity process this last sub-authority is 0x3000, which
                    // matches High.
                    return Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { CloseHandle(token); }
        }
    }
}
