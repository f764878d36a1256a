// Stand-in for the relay server that RaldeVia reaches (not part of the product), written from the program's callers.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RelayStandIn
{
    // Message numbers of the relay leg.
    enum Msg : byte
    {
        HostRegister = 1, RegisterResult = 2, ViewerConnect = 3, ConnectResult = 4,
        IncomingSession = 5, HostSessionJoin = 6, Ping = 7, Pong = 8, ServerList = 9,
        UpdateCheck = 10, UpdateInfo = 11, UpdateGet = 12, UpdateData = 13,
    }

    // One frame: type byte, int32 little-endian body length, body.
    sealed class Frame
    {
        public const int MaxBody = 96 * 1024 * 1024;

        public readonly Msg Type;
        public readonly byte[] Body;

        public Frame(Msg type, byte[] body)
        {
            Type = type;
            Body = body;
        }

        // Body fields in BinaryWriter layout (UTF-8 strings with a 7-bit length prefix).
        public BinaryReader Reader()
        {
            return new BinaryReader(new MemoryStream(Body, false), Encoding.UTF8);
        }

        // Reads one frame; a length above the bound is refused before any body byte is read.
        public static async Task<Frame> ReadAsync(Stream s, CancellationToken ct = default)
        {
            var head = new byte[5];
            await s.ReadExactlyAsync(head, ct);
            int len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(1));
            if (len < 0 || len > MaxBody) throw new InvalidDataException("body length " + len);
            var body = new byte[len];
            await s.ReadExactlyAsync(body, ct);
            return new Frame((Msg)head[0], body);
        }

        // Builds a whole frame; fill writes the body fields.
        public static byte[] Make(Msg type, Action<BinaryWriter> fill = null)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write((byte)type);
                w.Write(0);
                fill?.Invoke(w);
            }
            var buf = ms.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1), buf.Length - 5);
            return buf;
        }

        // Result body: bool ok, string error.
        public static byte[] Result(Msg type, bool ok, string error)
        {
            return Make(type, w => { w.Write(ok); w.Write(error); });
        }
    }
}
