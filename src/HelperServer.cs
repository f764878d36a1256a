/*
 * Runs a named-pipe server in a SYSTEM process inside the user's session, so that a client in the
 * same session can capture and drive whichever desktop currently receives input. A listener thread
 * keeps one pipe instance waiting for a connection and hands each connected pipe to its own client
 * thread. That thread reads framed requests and writes framed replies until the pipe closes.
 * Capture and input requests are queued to a single static desktop thread, which moves itself onto
 * the input desktop and keeps only that one desktop handle open. Ctrl+Alt+Del is only passed on by
 * signalling a named event, and Dispose stops the listener by disposing the instance it is waiting
 * on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace RaldeVia
{
    /// <summary>
    /// Помощник: процесс с правами SYSTEM в сеансе пользователя (его запускает служба). Serves
    /// HelperProtocol.PipeName: ping, capture of the secure desktop, input on the input desktop and
    /// Ctrl+Alt+Del through the service. Request: opcode, int length, body; reply: status, int length,
    /// body (the client side is SecureDesktop).
    /// </summary>
    internal sealed class HelperServer : IDisposable
    {
        /// <summary>
        /// Passed to every NamedPipeServerStream as the instance limit. With eight clients
        /// connected, creating a ninth instance throws, and Listen logs the error and retries after
        /// one second.
        /// </summary>
        private const int Instances = 8;
        private const uint GENERIC_ALL = 0x10000000;
        private const int UOI_NAME = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetUserObjectInformationW", ExactSpelling = true)]
        private static extern bool GetUserObjectInformation(IntPtr obj, int index, byte[] info, int length, out int needed);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(IntPtr desktop);
        [DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desktop);
        /// <summary>
        /// Serve uses this to read the connecting client's session id and refuses any client from
        /// another session.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool GetNamedPipeClientSessionId(SafeHandle pipe, out uint session);

        /// <summary>
        /// Off Windows the pipe is created without an access list and Serve skips the session
        /// check.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Всё, что касается рабочего стола, идёт через один поток: SetThreadDesktop меняет стол потока,
        /// и такой поток не должен иметь окон. Один поток держит один открытый стол, а не по столу на
        /// каждое подключение.
        /// </summary>
        private static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
        /// <summary>
        /// Read and written only by jobs on the desktop thread. _deskName starts null, and a name
        /// read by FollowInputDesktop is never null, so the first capture or input always attaches
        /// the thread.
        /// </summary>
        private static IntPtr _desk;          // только на потоке стола
        private static string _deskName;

        /// <summary>
        /// Starts the only consumer of Jobs. It runs jobs one after another for the life of the
        /// process, so desktop work from all clients is serialized and never overlaps.
        /// </summary>
        static HelperServer()
        {
            new Thread(() => { foreach (var job in Jobs.GetConsumingEnumerable()) job(); })
            { IsBackground = true, Name = "helper desktop" }.Start();
        }

        private readonly Thread _listener;
        private volatile bool _stopped;
        private NamedPipeServerStream _waiting;   // под _lock
        private readonly object _lock = new object();

        private HelperServer()
        {
            // Background thread, so a pending WaitForConnection does not keep the process alive on
            // its own.
            _listener = new Thread(Listen) { IsBackground = true, Name = "helper pipe" };
            _listener.Start();
        }

        /// Роль --helper: трубу обслуживаем, пока жива служба (parent), или без конца, если её нет
        public static void Run(int parent)
        {
            ServiceLog.Write("helper", "запущен в сеансе " + Process.GetCurrentProcess().SessionId);
            using (Start())
            {
                // With parent 0 the sleep never returns, so the wait on the parent, the disposal
                // and the final log line are reached only when a process id is given.
                if (parent == 0)
                    Thread.Sleep(Timeout.Infinite);
                // GetProcessById throws ArgumentException when no process has that id; that is
                // taken as the service having already exited, and leaving the using block disposes
                // the server.
                try { Process.GetProcessById(parent).WaitForExit(); }
                catch (ArgumentException) { }   // служба уже завершилась
            }
            ServiceLog.Write("helper", "служба завершилась, помощник тоже");
        }

        /// Слушать трубу в этом процессе, пока не вызван Dispose
        public static HelperServer Start() { return new HelperServer(); }

        public void Dispose()
        {
            // _stopped is set before _waiting is read, so a listener between Create and its locked
            // check sees the flag and disposes its own new instance. Join waits at most two
            // seconds and then returns regardless.
            _stopped = true;
            // Disposing the waiting instance ends its WaitForConnection with ObjectDisposedException.
            NamedPipeServerStream waiting;
            lock (_lock) waiting = _waiting;
            if (waiting != null) waiting.Dispose();
            _listener.Join(2000);
        }

        /// <summary>
        /// Exactly one instance waits for a client at any time. After a connection the pipe belongs
        /// to a new Serve thread and the loop creates the next instance; _waiting is published
        /// under _lock so Dispose can break the blocking wait.
        /// </summary>
        private void Listen()
        {
            while (!_stopped)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = Create();
                    lock (_lock)
                    {
                        // Rechecked under the lock because Dispose may have run after the loop
                        // test and found _waiting still null. Without this check the new instance
                        // would wait until some client arrived.
                        if (_stopped) { pipe.Dispose(); return; }
                        _waiting = pipe;
                    }
                    pipe.WaitForConnection();
                    // Cleared before the pipe is handed to Serve, so a later Dispose cannot close
                    // a connection that is already in use.
                    lock (_lock) _waiting = null;
                }
                catch (Exception ex)
                {
                    // When _stopped is set, the exception came from Dispose closing the waiting
                    // instance, and the loop ends quietly.
                    if (pipe != null) pipe.Dispose();
                    if (_stopped) return;
                    // All instances busy or the name taken: wait a little and try again.
                    ServiceLog.Write("helper", "труба: " + ex.Message);
                    Thread.Sleep(1000);
                    continue;
                }
                // pipe is declared inside the loop body, so each lambda captures its own instance.
                new Thread(() => Serve(pipe)) { IsBackground = true, Name = "helper client" }.Start();
            }
        }

        private static NamedPipeServerStream Create()
        {
            if (!IsWindows)
                return new NamedPipeServerStream(HelperProtocol.PipeName, PipeDirection.InOut, Instances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The helper runs as SYSTEM; signed-in users may read and write but not create instances,
            // so no other program can put its own server behind the same name.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // Byte mode keeps no message boundaries, so Serve frames every request itself with the
            // length prefix.
            return new NamedPipeServerStream(HelperProtocol.PipeName, PipeDirection.InOut, Instances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }

        /// Запросы одного подключения, пока клиент не закроет трубу
        private static void Serve(NamedPipeServerStream pipe)
        {
            // The using disposes the pipe on every exit, including the session refusal and the
            // malformed-frame returns. A bad frame ends the connection because byte mode gives no
            // way to find the next request boundary.
            using (pipe)
            {
                try
                {
                    // Only a program in this session (the console one) may drive its desktop.
                    uint session;
                    // If the session id cannot be read, the client is refused as well.
                    if (IsWindows && (!GetNamedPipeClientSessionId(pipe.SafePipeHandle, out session)
                        || session != Process.GetCurrentProcess().SessionId))
                        return;
                    var reader = new BinaryReader(pipe);
                    while (true)
                    {
                        byte op = reader.ReadByte();
                        int length = reader.ReadInt32();
                        if (length < 0)
                            return;
                        byte[] body = reader.ReadBytes(length);
                        // ReadBytes returns fewer bytes when the stream ends early, so a short
                        // body means the client closed mid-request.
                        if (body.Length != length)
                            return;
                        // Ping and Ctrl+Alt+Del leave this empty, so their reply is the five-byte
                        // header with length 0.
                        byte[] reply = new byte[0];
                        byte status;
                        // An EndOfStreamException here comes from reading the body's MemoryStream,
                        // not the pipe, so it becomes a failed reply and the connection stays
                        // open.
                        try { status = Handle(op, body, ref reply); }
                        catch (EndOfStreamException) { status = HelperProtocol.StatusFailed; }   // короткое тело
                        // The length is written with BitConverter, which follows the machine's
                        // byte order; it matches BinaryReader's little-endian ReadInt32 on
                        // little-endian machines.
                        var head = new byte[5];
                        head[0] = status;
                        BitConverter.GetBytes(reply.Length).CopyTo(head, 1);
                        pipe.Write(head, 0, head.Length);
                        pipe.Write(reply, 0, reply.Length);
                        pipe.Flush();
                    }
                }
                catch (EndOfStreamException) { }   // клиент закрыл трубу
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Decodes one request body and returns the status byte. reply is replaced only by a
        /// capture that produced pixels; reads past the end of body throw EndOfStreamException,
        /// which Serve turns into StatusFailed.
        /// </summary>
        private static byte Handle(byte op, byte[] body, ref byte[] reply)
        {
            var r = new BinaryReader(new MemoryStream(body));
            switch (op)
            {
                case HelperProtocol.OpPing:
                    return HelperProtocol.StatusOk;
                case HelperProtocol.OpCapture:
                    {
                        int x = r.ReadInt32(), y = r.ReadInt32(), w = r.ReadInt32(), h = r.ReadInt32();
                        // Sizes are checked before anything is allocated, because the reply is 8 +
                        // w*h*4 bytes. For 1920×1080 that is 8 + 8,294,400 bytes.
                        if (w <= 0 || h <= 0 || w > HelperProtocol.MaxSide || h > HelperProtocol.MaxSide)
                        {
                            ServiceLog.Write("helper", "захват " + w + "x" + h + " отклонён: сторона больше " + HelperProtocol.MaxSide);
                            return HelperProtocol.StatusFailed;
                        }
                        byte[] pixels = null;
                        // pixels is assigned inside the lambda on the desktop thread. OnDesktop
                        // returns only after that job has finished, so the value is set by the
                        // time it is read here.
                        byte status = OnDesktop(() => Capture(x, y, w, h, out pixels));
                        if (pixels != null) reply = pixels;
                        return status;
                    }
                case HelperProtocol.OpInput:
                    {
                        int n = r.ReadInt32();
                        // Bounds the INPUT array allocated from a client-supplied count.
                        if (n < 0 || n > HelperProtocol.MaxInputs)
                        {
                            ServiceLog.Write("helper", "ввод из " + n + " событий отклонён: больше " + HelperProtocol.MaxInputs);
                            return HelperProtocol.StatusFailed;
                        }
                        var inputs = new Native.INPUT[n];
                        for (int i = 0; i < n; i++)
                        {
                            // Each event is a type byte followed by vk, scan and flags (2+2+4
                            // bytes) for a key, or dx, dy, mouseData and flags (4×4 bytes) for the
                            // mouse. Fields not sent stay zero.
                            inputs[i].type = r.ReadByte();
                            if (inputs[i].type == Native.INPUT_KEYBOARD)
                            {
                                inputs[i].u.ki.wVk = r.ReadUInt16();
                                inputs[i].u.ki.wScan = r.ReadUInt16();
                                inputs[i].u.ki.dwFlags = r.ReadUInt32();
                            }
                            else if (inputs[i].type == Native.INPUT_MOUSE)
                            {
                                inputs[i].u.mi.dx = r.ReadInt32();
                                inputs[i].u.mi.dy = r.ReadInt32();
                                inputs[i].u.mi.mouseData = r.ReadInt32();
                                inputs[i].u.mi.dwFlags = r.ReadUInt32();
                            }
                            else
                                return HelperProtocol.StatusFailed;   // INPUT_HARDWARE не передаём
                        }
                        // The array is built on the client thread but injected on the desktop
                        // thread, after that thread has followed the input desktop.
                        return OnDesktop(() => Send(inputs));
                    }
                case HelperProtocol.OpSas:
                    return Sas();
                default:
                    return HelperProtocol.StatusFailed;
            }
        }

        /// Выполнить на потоке стола и дождаться; исключение — StatusFailed и строка в журнале
        private static byte OnDesktop(Func<byte> work)
        {
            // Blocks the caller until the desktop thread has run work; status stays StatusFailed
            // if work throws. The wait has no timeout, and clients are served one desktop job at a
            // time.
            byte status = HelperProtocol.StatusFailed;
            using (var done = new ManualResetEventSlim())
            {
                Jobs.Add(() =>
                {
                    try { status = work(); }
                    catch (Exception ex) { ServiceLog.Write("helper", ex.GetType().Name + ": " + ex.Message); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            return status;
        }

        /// <summary>
        /// Переводит поток на текущий входной стол (Default, Winlogon — окно UAC и экран блокировки);
        /// возвращает его имя, null — стол не открыть.
        /// </summary>
        private static string FollowInputDesktop()
        {
            // Runs on the desktop thread. It opens the input desktop anew on each call; when the
            // name equals the attached one, the new handle is closed and the thread stays where it
            // is. It returns null when the desktop cannot be opened or attached, and the previous
            // attachment is then kept.
            IntPtr desk = OpenInputDesktop(0, false, GENERIC_ALL);
            if (desk == IntPtr.Zero)
                return null;
            var buf = new byte[256];
            int needed;
            // needed is a byte count, clamped to the 256-byte buffer (128 UTF-16 characters)
            // before trailing nulls are trimmed. On failure the name is empty, which still differs
            // from the initial null.
            string name = GetUserObjectInformation(desk, UOI_NAME, buf, buf.Length, out needed)
                ? Encoding.Unicode.GetString(buf, 0, Math.Min(Math.Max(needed, 0), buf.Length)).TrimEnd('\0') : "";
            if (name == _deskName)
            {
                CloseDesktop(desk);
                return name;
            }
            // On failure only the new handle is closed; the thread keeps its old desktop and
            // handle.
            if (!SetThreadDesktop(desk))
            {
                CloseDesktop(desk);
                return null;
            }
            // The previous desktop can be closed only once the thread has left it.
            if (_desk != IntPtr.Zero) CloseDesktop(_desk);
            _desk = desk;
            _deskName = name;
            ServiceLog.Write("helper", "входной стол: " + name);
            return name;
        }

        /// <summary>
        /// Runs on the desktop thread. The Default desktop is answered with StatusNotSecure without
        /// capturing; any other desktop is copied from screen position x,y into a w×h 32-bit
        /// top-down DIB, and the bits are copied out.
        /// </summary>
        private static byte Capture(int x, int y, int w, int h, out byte[] reply)
        {
            reply = null;
            string desk = FollowInputDesktop();
            if (desk == null)
                return HelperProtocol.StatusFailed;
            // The normal desktop is captured by the program itself.
            if (string.Equals(desk, "Default", StringComparison.OrdinalIgnoreCase))
                return HelperProtocol.StatusNotSecure;
            var bi = new Native.BITMAPINFOHEADER();
            bi.biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER));
            bi.biWidth = w;
            // Negative height makes the first row in memory the top of the screen, so no flip is
            // needed.
            bi.biHeight = -h;   // строки сверху вниз
            bi.biPlanes = 1;
            bi.biBitCount = 32;
            // The screen DC belongs to the thread's current desktop, which is why
            // FollowInputDesktop must run first.
            IntPtr screen = Native.GetDC(IntPtr.Zero);
            IntPtr mem = Native.CreateCompatibleDC(screen);
            IntPtr bits;
            IntPtr dib = Native.CreateDIBSection(mem, ref bi, 0, out bits, IntPtr.Zero, 0);
            try
            {
                if (dib == IntPtr.Zero)
                    return HelperProtocol.StatusFailed;
                IntPtr old = Native.SelectObject(mem, dib);
                bool ok = Native.BitBlt(mem, 0, 0, w, h, screen, x, y, Native.SRCCOPY | Native.CAPTUREBLT);
                // The old bitmap is selected back in before the finally block deletes the DIB,
                // since a bitmap still selected into a DC cannot be deleted.
                Native.SelectObject(mem, old);
                if (!ok)
                    return HelperProtocol.StatusFailed;
                // Reply body: int w, int h, then the BGRX rows.
                reply = new byte[8 + w * h * 4];
                BitConverter.GetBytes(w).CopyTo(reply, 0);
                BitConverter.GetBytes(h).CopyTo(reply, 4);
                // At 32 bits per pixel each row is already a multiple of four bytes, so the stride
                // is exactly w*4 and the rows copy as one block.
                Marshal.Copy(bits, reply, 8, w * h * 4);
                return HelperProtocol.StatusOk;
            }
            finally
            {
                if (dib != IntPtr.Zero) Native.DeleteObject(dib);
                Native.DeleteDC(mem);
                Native.ReleaseDC(IntPtr.Zero, screen);
            }
        }

        private static byte Send(Native.INPUT[] inputs)
        {
            // Input goes to the input desktop, whatever its name, Default included.
            if (FollowInputDesktop() == null)
                return HelperProtocol.StatusFailed;
            uint sent = Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Native.INPUT)));
            // A partial insert counts as failure, although the events already inserted stay sent.
            return sent == inputs.Length ? HelperProtocol.StatusOk : HelperProtocol.StatusFailed;
        }

        /// Ctrl+Alt+Del: SendSAS вызывает служба (сеанс 0), помощник только будит её событием
        private static byte Sas()
        {
            // Signalling a named event only wakes the service; the helper does not wait for the
            // service to act on it.
            EventWaitHandle sas;
            // Opening fails when the service has not created the event, which the log line treats
            // as the service being absent.
            if (!EventWaitHandle.TryOpenExisting(HelperProtocol.SasEventName, out sas))
            {
                ServiceLog.Write("helper", "Ctrl+Alt+Del: службы нет, событие не открыть");
                return HelperProtocol.StatusFailed;
            }
            using (sas) sas.Set();
            ServiceLog.Write("helper", "Ctrl+Alt+Del передан службе");
            return HelperProtocol.StatusOk;
        }
    }
}
