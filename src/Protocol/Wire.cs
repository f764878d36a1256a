/*
 * Defines the plain frame layout both ends share: a one-byte message type, then a four-byte
 * little-endian body length, then the body. PacketWriter writes the type and a zero length, lets
 * callers append fields through BinaryWriter, and patches the real length in ToPacket. Packet and
 * ReadBlob read bodies back, and ReadBlob bounds blob lengths by MaxMessage. Wire also checks,
 * formats and normalizes nine-digit identifiers.
 */
using System;
using System.IO;
using System.Text;

namespace RaldeVia.Protocol
{
    /// <summary>
    /// Константы протокола, кадрирование и формат идентификаторов.
    /// </summary>
    public static class Wire
    {
        #region the whole wire surface

        // --- The wire: what both sides parse ---
        public const int DefaultPort = 21118;
        public const int MaxMessage = 100663296;
        public const string Version = "1.5";
        public const int HeaderSize = 5;                   // type:uint8 + length:int32le

        public static bool IsValidId(string id)
        {
            if (id == null || id.Length != 9) return false;
            foreach (char c in id) if (c < '0' || c > '9') return false;
            return true;
        }

        public static string FormatId(string id)
        {
            // An id that is not nine characters comes back unchanged, and null becomes an empty
            // string; for example "123456789" becomes "123 456 789".
            if (id == null || id.Length != 9) return id ?? "";
            return id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6, 3);
        }

        /// <summary>Remove separators: only digits remain.</summary>
        public static string NormalizeId(string text)
        {
            if (text == null) return "";
            var sb = new StringBuilder();
            // Every non-digit is dropped, so "123-456 789" becomes "123456789"; the length is not
            // checked here, so the result still needs IsValidId.
            foreach (char c in text) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }
        #endregion
    }

    /// <summary>Один кадр протокола. Тело всегда читается и пишется через BinaryReader/BinaryWriter с фиксированным порядком байт.</summary>
    public sealed class Packet
    {
        public readonly Msg Type;
        public readonly byte[] Data;

        public Packet(Msg type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public BinaryReader Reader()
        {
            return new BinaryReader(new MemoryStream(Data, false), Encoding.UTF8);
        }
    }

    /// <summary>Построитель пакета. Из-за little-endian: BinaryWriter пишет int/float/double в порядке, предсказуемом для обеих сторон.</summary>
    public sealed class PacketWriter : BinaryWriter
    {
        readonly MemoryStream _ms;

        /// <summary>
        /// The header's five bytes are added to the initial capacity, so capacity is only a hint
        /// for the body size.
        /// </summary>
        public PacketWriter(Msg type, int capacity = 64)
            : this(type, new MemoryStream(capacity + Wire.HeaderSize))
        {
        }

        PacketWriter(Msg type, MemoryStream ms)
            : base(ms, Encoding.UTF8)
        {
            _ms = ms;
            Write((byte)type);
            // Write(int) emits four bytes, so the type and length take exactly HeaderSize bytes
            // before any body field.
            Write(0);                                      // длина - заглушка, заполняется в ToPacket()
        }

        public void WriteBytes(byte[] data)
        {
            // A four-byte length followed by the bytes is the layout ReadBlob expects; a null
            // array throws.
            Write(data.Length);
            Write(data);
        }

        public byte[] ToPacket()
        {
            Flush();
            var buf = _ms.ToArray();
            // The length counts the body only: a 12-byte body gives a 17-byte buffer, and bytes 1
            // to 4 get 12, least significant first.
            int len = buf.Length - Wire.HeaderSize;
            buf[1] = (byte)len;
            buf[2] = (byte)(len >> 8);
            buf[3] = (byte)(len >> 16);
            buf[4] = (byte)(len >> 24);
            return buf;
        }

        /// <summary>Пакет без тела (пинг, подтверждения, команды без аргументов).</summary>
        public static byte[] Empty(Msg type)
        {
            return new byte[] { (byte)type, 0, 0, 0, 0 };
        }
    }

    public static class ReaderExtensions
    {
        public static byte[] ReadBlob(this BinaryReader r)
        {
            int len = r.ReadInt32();
            // A negative or over-limit length throws before anything is read; ReadBytes may return
            // fewer bytes if the body ends early.
            if (len < 0 || len > Wire.MaxMessage) throw new InvalidDataException("Неверная длина блока");
            return r.ReadBytes(len);
        }
    }
}
