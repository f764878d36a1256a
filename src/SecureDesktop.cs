using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace RaldeVia
{
    /// <summary>
    /// Защищённый рабочий стол (окно UAC, экран блокировки) через помощника службы: состояние службы,
    /// захват, ввод и Ctrl+Alt+Del. Every call opens its own pipe connection with short timeouts, so a
    /// missing or hung helper only costs a fraction of a second.
    /// </summary>
    internal static class SecureDesktop
    {
        private const int ConnectMs = 300;
        private const int ReplyMs = 2000;
        /// <summary>
        /// Upper bound for a reply body: a MaxSide x MaxSide BGRX picture plus its 8-byte header.
        /// </summary>
        private const long MaxReply = 8L + 4L * HelperProtocol.MaxSide * HelperProtocol.MaxSide;

        /// <summary>Журнал службы и помощника (пишут оба, читает «Журнал службы» в настройках).</summary>
        public static string LogPath
        {
            get
            {
                // ProgramData can be read by every user and written by the service. (Mono) On Linux
                // CommonApplicationData is /usr/share, not writable, so the log goes next to the install.
                string dir = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RaldeVia")
                    : Autostart.InstallDir;
                return Path.Combine(dir, HelperProtocol.LogFile);
            }
        }

        public static ServiceState State()
        {
            if (!File.Exists(UacService.ServiceExe))
                return ServiceState.NotInstalled;
            try
            {
                using (var sc = new ServiceController(HelperProtocol.ServiceName))
                    if (sc.Status != ServiceControllerStatus.Running)
                        return ServiceState.Stopped;
            }
            // The file is there but the service manager does not know the name.
            catch (InvalidOperationException) { return ServiceState.NotInstalled; }
            // (Mono) ServiceController throws NotImplementedException: only the pipe can tell.
            catch (Exception) { return Ping() ? ServiceState.Running : ServiceState.Stopped; }
            return Ping() ? ServiceState.Running : ServiceState.NoHelper;
        }

        /// Короткие слова для плашки состояния
        public static string Describe(ServiceState s)
        {
            switch (s)
            {
                case ServiceState.Running: return "Служба работает";
                case ServiceState.NoHelper: return "Служба не отвечает";
                case ServiceState.Stopped: return "Служба остановлена";
                default: return "Служба не установлена";
            }
        }

        public static bool Ping()
        {
            byte[] reply;
            return Request(HelperProtocol.OpPing, null, out reply) == HelperProtocol.StatusOk;
        }

        /// <summary>
        /// Пиксели защищённого стола BGRX сверху вниз, stride = width * 4; null — стол обычный
        /// (StatusNotSecure), помощника нет или он отказал.
        /// </summary>
        public static byte[] Capture(Rectangle area, out int width, out int height)
        {
            width = height = 0;
            byte[] reply;
            byte status = Request(HelperProtocol.OpCapture, w =>
            {
                w.Write(area.X); w.Write(area.Y); w.Write(area.Width); w.Write(area.Height);
            }, out reply);
            if (status != HelperProtocol.StatusOk || reply.Length < 8)
                return null;
            int cx = BitConverter.ToInt32(reply, 0), cy = BitConverter.ToInt32(reply, 4);
            if (cx <= 0 || cy <= 0 || reply.Length != 8 + (long)cx * cy * 4)
                return null;
            var pixels = new byte[reply.Length - 8];
            Buffer.BlockCopy(reply, 8, pixels, 0, pixels.Length);
            width = cx;
            height = cy;
            return pixels;
        }

        /// <summary>
        /// Ввод через помощника: он на входном столе и с правами SYSTEM, поэтому доходит и до окна UAC,
        /// и до окон с более высокой целостностью. The helper refuses more than MaxInputs at once.
        /// </summary>
        public static bool Input(Native.INPUT[] inputs)
        {
            byte[] reply;
            return Request(HelperProtocol.OpInput, w =>
            {
                w.Write(inputs.Length);
                foreach (var input in inputs)
                {
                    // Compact form: kind byte, then only the fields SendInput reads; time and
                    // dwExtraInfo are left to the helper's SendInput (zero).
                    w.Write((byte)input.type);
                    if (input.type == Native.INPUT_KEYBOARD)
                    {
                        w.Write(input.u.ki.wVk); w.Write(input.u.ki.wScan); w.Write(input.u.ki.dwFlags);
                    }
                    else
                    {
                        w.Write(input.u.mi.dx); w.Write(input.u.mi.dy); w.Write(input.u.mi.mouseData); w.Write(input.u.mi.dwFlags);
                    }
                }
            }, out reply) == HelperProtocol.StatusOk;
        }

        /// Ctrl+Alt+Del: помощник будит службу, служба вызывает SendSAS
        public static bool Sas()
        {
            byte[] reply;
            return Request(HelperProtocol.OpSas, null, out reply) == HelperProtocol.StatusOk;
        }

        /// <summary>
        /// Один запрос по трубе: opcode, int length, body; ответ: status, int length, body.
        /// 0 — помощник не ответил (нет трубы, тайм-аут, обрыв).
        /// </summary>
        internal static byte Request(byte op, Action<BinaryWriter> body, out byte[] reply)
        {
            reply = new byte[0];
            var request = new MemoryStream();
            using (var w = new BinaryWriter(request))
            {
                w.Write(op);
                w.Write(0);
                if (body != null) body(w);
                w.Seek(1, SeekOrigin.Begin);
                w.Write((int)request.Length - 5);
            }
            try
            {
                // Asynchronous, so a read that hangs can be given up: disposing the stream ends it.
                using (var pipe = new NamedPipeClientStream(".", HelperProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.Connect(ConnectMs);
                    byte[] data = request.ToArray();
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                    int deadline = Environment.TickCount + ReplyMs;
                    byte[] head = Read(pipe, 5, deadline);
                    int length = BitConverter.ToInt32(head, 1);
                    if (length < 0 || length > MaxReply)
                        return 0;
                    reply = Read(pipe, length, deadline);
                    return head[0];
                }
            }
            catch (Exception)
            {
                reply = new byte[0];
                return 0;
            }
        }

        private static byte[] Read(Stream s, int count, int deadline)
        {
            var buf = new byte[count];
            for (int got = 0; got < count; )
            {
                Task<int> read = s.ReadAsync(buf, got, count - got);
                int left = deadline - Environment.TickCount;
                if (left <= 0 || !read.Wait(left))
                    throw new System.TimeoutException("помощник не ответил вовремя");
                if (read.Result == 0)
                    throw new EndOfStreamException();
                got += read.Result;
            }
            return buf;
        }
    }
}
