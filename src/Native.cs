using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace RaldeVia
{
    // Объявления Win32: захват экрана через GDI, ввод через SendInput, курсор,
    // приём файлов, перетащенных из Проводника.
    internal static class Native
    {
        // ---- GDI: захват экрана ----

        /// <summary>
        /// BITMAPINFOHEADER. With BI_RGB and 32 bits per pixel no colour table follows, so this
        /// header alone serves as the BITMAPINFO that CreateDIBSection takes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize, biWidth, biHeight;
            public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        public const int SRCCOPY = 0x00CC0020;
        /// <summary>
        /// Includes layered windows in the copy; needed only without DWM composition.
        /// </summary>
        public const int CAPTUREBLT = 0x40000000;

        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, int rop);

        [DllImport("dwmapi.dll")] private static extern int DwmIsCompositionEnabled(out bool enabled);

        // Композиция DWM включена. На системах без dwmapi — нет.
        public static bool IsCompositionEnabled()
        {
            try
            {
                bool enabled;
                return DwmIsCompositionEnabled(out enabled) == 0 && enabled;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        // ---- Память ----

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, UIntPtr count);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int memcmp(IntPtr a, IntPtr b, UIntPtr count);

        // ---- Перетаскивание файлов ----

        [DllImport("shell32.dll")] public static extern void DragAcceptFiles(IntPtr hwnd, bool accept);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint index, StringBuilder file, uint size);
        [DllImport("shell32.dll")] public static extern bool DragQueryPoint(IntPtr hDrop, out Point pt);
        [DllImport("shell32.dll")] public static extern void DragFinish(IntPtr hDrop);

        [DllImport("user32.dll")]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint msg, uint action, IntPtr changeInfo);

        // Полные пути всех файлов из WM_DROPFILES.
        public static string[] QueryDropFiles(IntPtr hDrop)
        {
            // Index 0xFFFFFFFF asks for the file count; a null buffer asks for one path's length
            // in characters without the terminating null.
            uint count = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            string[] files = new string[count];
            for (uint i = 0; i < count; i++)
            {
                uint length = DragQueryFile(hDrop, i, null, 0);
                StringBuilder sb = new StringBuilder((int)length + 1);
                DragQueryFile(hDrop, i, sb, length + 1);
                files[i] = sb.ToString();
            }
            return files;
        }

        // ---- Ввод ----

        public const int INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
        public const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
            MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
            MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_XDOWN = 0x0080, MOUSEEVENTF_XUP = 0x0100,
            MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_HWHEEL = 0x1000, MOUSEEVENTF_VIRTUALDESK = 0x4000,
            MOUSEEVENTF_ABSOLUTE = 0x8000;
        public const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

        /// <summary>
        /// The size passed to SendInput is Marshal.SizeOf(typeof(INPUT)): 28 bytes in a 32-bit
        /// process, 40 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT { public int type; public InputUnion u; }

        [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);

        // ---- Курсор ----

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO { public int cbSize, flags; public IntPtr hCursor; public POINT ptScreenPos; }

        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
        /// <summary>
        /// With a zero instance, id is one of the standard IDC_* ids (32512 arrow and so on).
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr LoadCursor(IntPtr instance, IntPtr id);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT p);
    }
}
