/*
 * Checks PacketStream framing over a loopback TCP pair, both plain and after EnableEncryption. It
 * also checks that RecordCipher refuses a record with a flipped bit or one replayed out of turn,
 * that the receiver rejects malformed raw frames with InvalidDataException, and what Wire's ID
 * helpers return for a few inputs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RaldeVia.Protocol;
using Xunit;

namespace RaldeVia.Tests
{
    public class ProtocolTests
    {
        /// <summary>Two ends of one loopback TCP connection.</summary>
        internal static (PacketStream, PacketStream) Connected()
        {
            // Connect completes as soon as the listener's backlog takes the connection, so the
            // blocking Accept that follows returns at once. Stopping the listener afterwards
            // leaves the accepted connection open. FileTransferTests builds its pairs here as
            // well.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = listener.AcceptTcpClient();
            listener.Stop();
            return (new PacketStream(client.GetStream()), new PacketStream(server.GetStream()));
        }

        private static byte[] Chat(string text)
        {
            // The packet is taken from the writer before the using block disposes it.
            using (var w = new PacketWriter(Msg.Chat)) { w.Write(text); return w.ToPacket(); }
        }

        [Fact]
        public async Task FramesPassPlainAndEncrypted()
        {
            var (a, b) = Connected();
            await a.SendAsync(Chat("открыто"));
            var p = await b.ReceiveAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(Msg.Chat, p.Type);
            Assert.Equal("открыто", p.Reader().ReadString());

            // Four independent 32-byte random keys are made, then handed to the two sides in
            // crossed order.
            var k = new[] { Crypto.Random(32), Crypto.Random(32), Crypto.Random(32), Crypto.Random(32) };
            a.EnableEncryption(k[0], k[1], k[2], k[3]);
            // b gets the same four keys with the pairs swapped, so each side's first pair is the
            // other side's second pair.
            b.EnableEncryption(k[2], k[3], k[0], k[1]);
            // Two posts in a row must come out in the same order, first the chat packet and then
            // the empty FrameAck.
            a.Post(Chat("один"));
            a.Post(PacketWriter.Empty(Msg.FrameAck));
            Assert.Equal("один", (await b.ReceiveAsync(TimeSpan.FromSeconds(5))).Reader().ReadString());
            Assert.Equal(Msg.FrameAck, (await b.ReceiveAsync(TimeSpan.FromSeconds(5))).Type);

            // The link is gone under a SendAsync: it fails instead of waiting for ever.
            a.BaseStream.Dispose();
            // With the base stream disposed, the task must fault within 5 s. Wait then throws
            // AggregateException. If the task merely hangs, Wait returns false and Assert.Throws
            // fails.
            var lost = a.SendAsync(Chat("потеряно"));
            Assert.Throws<AggregateException>(() => lost.Wait(5000));
        }

        [Fact]
        public void TamperedOrReplayedRecordIsRefused()
        {
            // Two RecordCipher objects built from the same enc and mac keys stand for the sending
            // and receiving ends of one direction.
            byte[] enc = Crypto.Random(32), mac = Crypto.Random(32);
            var sender = new RecordCipher(enc, mac);
            var first = Record(sender.Seal(Chat("a")));

            var receiver = new RecordCipher(enc, mac);
            var tampered = (byte[])first.Clone();
            // Byte 30 of the record is byte 22 of the sealed segment, because the segment starts
            // after SeqSize leading bytes. Flipping one bit there must make Open throw.
            tampered[30] ^= 1;
            Assert.Throws<InvalidDataException>(() => receiver.Open(tampered));

            // Counters move on with every record: the first one replayed in place of the second fails.
            receiver = new RecordCipher(enc, mac);
            // Each Open gets its own copy. This way a failure on the second call cannot come from
            // anything the first call did to the array.
            receiver.Open((byte[])first.Clone());
            // The first record opens on a fresh receiver. The identical record offered again, in
            // the second record's place, must throw.
            Assert.Throws<InvalidDataException>(() => receiver.Open((byte[])first.Clone()));
        }

        // The receiver's layout: 8 counter bytes, then the sent segment.
        private static byte[] Record(ArraySegment<byte> sealedSegment)
        {
            // The leading SeqSize bytes are left at zero; only the sealed segment is copied in
            // behind them.
            var rec = new byte[RecordCipher.SeqSize + sealedSegment.Count];
            Buffer.BlockCopy(sealedSegment.Array, sealedSegment.Offset, rec, RecordCipher.SeqSize, sealedSegment.Count);
            return rec;
        }

        [Fact]
        public async Task WronglySizedFramesAreRefused()
        {
            var (a, b) = Connected();
            // Raw bytes written straight to the socket bypass PacketWriter, so the receiver sees a
            // frame no sender would build. It must throw InvalidDataException rather than wait out
            // its 5 s.
            await a.BaseStream.WriteAsync(new byte[] { 64, 0, 0, 0, 0x7F }, 0, 5);
            await Assert.ThrowsAsync<InvalidDataException>(() => b.ReceiveAsync(TimeSpan.FromSeconds(5)));

            var (c, d) = Connected();
            var k = Crypto.Random(32);
            // Only d switches to encryption, so the four raw bytes from c test the size rule of an
            // encrypted receiver.
            d.EnableEncryption(k, k, k, k);
            await c.BaseStream.WriteAsync(new byte[] { 70, 0, 0, 0 }, 0, 4);
            await Assert.ThrowsAsync<InvalidDataException>(() => d.ReceiveAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void IdRules()
        {
            // A valid ID is exactly nine digits. Eight digits fail.
            Assert.True(Wire.IsValidId("123456789"));
            Assert.False(Wire.IsValidId("12345678"));
            // A ninth digit that is not an ASCII digit also fails.
            Assert.False(Wire.IsValidId("12345678٩"));
            // Nine digits are grouped in threes with spaces. A shorter string comes back
            // unchanged.
            Assert.Equal("123 456 789", Wire.FormatId("123456789"));
            Assert.Equal("12", Wire.FormatId("12"));
            // Normalizing removes the surrounding spaces and the inner dash and space, leaving
            // nine digits.
            Assert.Equal("123456789", Wire.NormalizeId(" 123-456 789 "));
        }
    }
}
