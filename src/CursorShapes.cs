using System;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>
    /// Форма курсора хоста по номеру стандартного курсора Windows (IDC_*): хост узнаёт свой курсор
    /// среди стандартных, зритель показывает такой же.
    /// </summary>
    internal static class CursorShapes
    {
        public const int Arrow = 32512;

        private static readonly int[] Ids = { 32512, 32513, 32514, 32515, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651 };
        private static readonly Cursor[] Shapes =
        {
            Cursors.Default, Cursors.IBeam, Cursors.WaitCursor, Cursors.Cross, Cursors.SizeNWSE, Cursors.SizeNESW,
            Cursors.SizeWE, Cursors.SizeNS, Cursors.SizeAll, Cursors.No, Cursors.Hand, Cursors.AppStarting, Cursors.Help,
        };

        public static Cursor ToCursor(int id)
        {
            int i = Array.IndexOf(Ids, id);
            return i >= 0 ? Shapes[i] : Cursors.Default;
        }

        /// <summary>Номер стандартного курсора по его описателю; чужой курсор считается стрелкой.</summary>
        public static int FromHandle(IntPtr cursor)
        {
            foreach (int id in Ids)
                if (cursor != IntPtr.Zero && Native.LoadCursor(IntPtr.Zero, (IntPtr)id) == cursor) return id;
            return Arrow;
        }
    }
}
