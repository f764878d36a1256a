using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;

namespace RaldeVia
{
    /// <summary>
    /// One STA thread that owns every clipboard and drag call.
    /// </summary>
    internal static class OleThread
    {
        /// <summary>
        /// Signalled once the invoker control has a handle; it also serves as the lock for startup.
        /// </summary>
        private static readonly ManualResetEvent Ready = new ManualResetEvent(false);
        private static Control _invoker;

        /// <summary>
        /// Run on the STA thread and return without waiting.
        /// Clipboard/drag-drop callbacks (IDataObject, IDropSource) must never be
        /// waited on from the message loop - a synchronous Invoke from there
        /// deadlocks the clipboard within seconds. Every caller already has its
        /// answer ready, so nobody needs to wait.
        /// </summary>
        public static void Run(Action action)
        {
            EnsureStarted();
            _invoker.BeginInvoke(action);
        }

        private static void EnsureStarted()
        {
            // Lock-free fast path; the check is repeated inside the lock.
            if (_invoker != null) return;
            lock (Ready)
            {
                if (_invoker != null) return;
                // No FormClosed handler, so a close cannot stop the loop.
                var t = new Thread(delegate ()
                {
                    // Initialises OLE on this STA thread, which OleSetClipboard and drag-drop
                    // calls require.
                    Application.OleRequired();
                    var c = new Control();
                    c.CreateControl();
                    var h = c.Handle;          // must exist before anyone can post to it
                    _invoker = c;
                    Ready.Set();
                    // A message loop with no form, so it lives as long as the process;
                    // IsBackground lets the process exit anyway.
                    Application.Run();
                }) { IsBackground = true, Name = "ole" };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                // The first caller blocks until _invoker is set, so BeginInvoke never sees null.
                Ready.WaitOne();
            }
        }

        [DllImport("ole32.dll")]
        private static extern int OleSetClipboard(System.Runtime.InteropServices.ComTypes.IDataObject data);

        /// <summary>
        /// Puts the data object on the clipboard.
        /// Must be called on the STA thread.
        /// </summary>
        public static void SetClipboard(System.Runtime.InteropServices.ComTypes.IDataObject data)
        {
            // A failure HRESULT (negative) becomes an exception; success codes pass.
            Marshal.ThrowExceptionForHR(OleSetClipboard(data));
        }
    }
}
