using System;
using System.IO;
using System.Security.Cryptography;

namespace RaldeVia.Protocol
{
    /// <summary>
    /// Record protection for the channel. Encrypt-then-MAC over a direction
    /// counter: each record is numbered, and the number is covered by the tag, so a
    /// record cannot be replayed, reordered, or spliced into another stream. Both
    /// sides count the same way or the tag does not come out - the TCP stream is
    /// strictly ordered, so the counters stay in step by construction.
    /// </summary>
    public sealed class RecordCipher
    {
        #region record bounds and hostile-record checks

        public const int SeqSize = 8;
        const int IvSize = 16;
        const int MacSize = 32;
        /// <summary>
        /// 16 + 32 + 16 = 64. PKCS7 always adds padding, so even an empty plaintext yields one
        /// 16-byte block.
        /// </summary>
        const int MinLength = IvSize + MacSize + 16;              // iv + mac + one cipher block

        readonly Aes _aes;
        readonly HMACSHA256 _mac;
        readonly RandomNumberGenerator _rng;
        /// <summary>
        /// One counter per instance; send and receive use separate instances, so each direction
        /// counts on its own.
        /// </summary>
        long _seq;

        public RecordCipher(byte[] encKey, byte[] macKey)
        {
            _aes = Aes.Create();
            _aes.Mode = CipherMode.CBC;
            _aes.Padding = PaddingMode.PKCS7;
            _aes.Key = encKey;
            _mac = new HMACSHA256(macKey);
            _rng = RandomNumberGenerator.Create();
        }

        public static bool IsValidLength(int len)
        {
            // The ciphertext part must be whole 16-byte blocks. Length 80 leaves 32 bytes and
            // passes; 70 fails.
            return len >= MinLength && len <= Wire.MaxMessage + 80
                   && (len - IvSize - MacSize) % 16 == 0;
        }
        #endregion

        // The one "record": counter + length + iv + ciphertext + tag, where the tag covers all
        // of it. Every Seal advances the counter, so reordering or dropping a record changes bytes.
        #region seal and open

        /// <summary>
        /// seq(8) | length(4) | iv(16) | ciphertext | tag(32) - the tag covers all of it.
        /// The returned segment starts at the length field: the counter itself is not sent,
        /// each side counts the records on its own.
        /// </summary>
        public ArraySegment<byte> Seal(byte[] plain)
        {
            var iv = new byte[IvSize];
            // A fresh random IV for every record.
            _rng.GetBytes(iv);
            byte[] ct;
            using (var t = _aes.CreateEncryptor(_aes.Key, iv))
                ct = t.TransformFinalBlock(plain, 0, plain.Length);
            int len = IvSize + ct.Length + MacSize;
            var rec = new byte[SeqSize + 4 + len];
            // Post-increment, so the first record is sealed with counter 0.
            WriteSeq(rec, _seq++);
            rec[SeqSize + 0] = (byte)len;
            rec[SeqSize + 1] = (byte)(len >> 8);
            rec[SeqSize + 2] = (byte)(len >> 16);
            rec[SeqSize + 3] = (byte)(len >> 24);
            // 12 is the counter plus the length field, and 28 is 12 plus the IV.
            Buffer.BlockCopy(iv, 0, rec, 12, IvSize);
            Buffer.BlockCopy(ct, 0, rec, 28, ct.Length);
            int body = rec.Length - MacSize;
            Buffer.BlockCopy(_mac.ComputeHash(rec, 0, body), 0, rec, body, MacSize);
            // The counter bytes are covered by the tag but are not part of the returned segment.
            return new ArraySegment<byte>(rec, SeqSize, rec.Length - SeqSize);
        }

        /// <param name="rec">The whole record including room for the counter - the tag covers it.</param>
        public byte[] Open(byte[] rec)
        {
            // The first 8 bytes are overwritten with the counter this side expects, so a replayed,
            // dropped or reordered record fails the tag.
            WriteSeq(rec, _seq++);
            int body = rec.Length - MacSize;
            var expect = _mac.ComputeHash(rec, 0, body);
            int diff = 0;
            // All 32 bytes are compared with no early exit, so timing does not show where they
            // differ.
            for (int i = 0; i < MacSize; i++) diff |= expect[i] ^ rec[body + i];
            if (diff != 0) throw new InvalidDataException("Пакет повреждён или подменён");
            var iv = new byte[IvSize];
            Buffer.BlockCopy(rec, 12, iv, 0, IvSize);
            int ctOff = 12 + IvSize;
            using (var t = _aes.CreateDecryptor(_aes.Key, iv))
                return t.TransformFinalBlock(rec, ctOff, body - ctOff);
        }

        static void WriteSeq(byte[] buf, long seq)
        {
            for (int i = 0; i < SeqSize; i++) buf[i] = (byte)(seq >> (8 * i));   // little-endian, как и всё остальное
        }
        #endregion
    }
}
