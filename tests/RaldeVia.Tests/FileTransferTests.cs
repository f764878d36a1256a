/*
 * Drives two FileTransfer objects over a real loopback TCP pair: each side gets a background loop
 * that hands every received packet to its own Handle, and the receiving side answers the sender's
 * offer from inside its Offered event. The tests check three things: a whole folder tree arrives
 * intact; cancelling right after fetching leaves no completion and no folder; and a hand-built
 * FileStart whose path climbs out of the target folder is answered with FileCancel and never
 * offered.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RaldeVia.Protocol;
using Xunit;

namespace RaldeVia.Tests
{
    public class FileTransferTests
    {
        // Two FileTransfer instances joined by a connection, each fed by its own receive loop.
        private static (FileTransfer, FileTransfer, PacketStream) Pair()
        {
            // Both ends are pumped before anything is sent, so the first offer already has a
            // reader. The returned stream is the sending side's, for tests that want to post raw
            // packets on it.
            var (a, b) = ProtocolTests.Connected();
            var fa = new FileTransfer(a);
            var fb = new FileTransfer(b);
            Pump(a, fa);
            Pump(b, fb);
            return (fa, fb, a);
        }

        /// <summary>
        /// The loop ends at the first exception, whether from ReceiveAsync or from Handle, and
        /// swallows it. This is also how it stops once the connection closes. Because the error is
        /// dropped, a failure here shows in the test only as a wait that times out.
        /// </summary>
        private static void Pump(PacketStream ps, FileTransfer files)
        {
            Task.Run(async () =>
            {
                try { while (true) files.Handle(await ps.ReceiveAsync(CancellationToken.None)); }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// The folder name holds a fresh GUID, so runs never share a source tree. Nothing here
        /// deletes it afterwards.
        /// </summary>
        private static string TempTree()
        {
            var dir = Path.Combine(Path.GetTempPath(), "rv-src-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // The tree mixes a 200000-byte binary file, a non-ASCII text file in a subfolder and a
            // zero-length file. Random(1) is seeded, so the big file has the same bytes on every
            // run.
            var big = new byte[200000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(dir, "big.bin"), big);
            File.WriteAllText(Path.Combine(dir, "sub", "note.txt"), "привет");
            File.WriteAllBytes(Path.Combine(dir, "sub", "empty"), new byte[0]);
            return dir;
        }

        [Fact]
        public void OfferFetchDataEnd()
        {
            var (fa, fb, _) = Pair();
            var src = TempTree();
            var done = new TaskCompletionSource<FileTransfer.Incoming>();
            // Calling Fetch from inside Offered accepts the offer at once. Completed then hands
            // back the same Incoming, whose Root is the folder the tree was written under.
            fb.Offered += inc => fb.Fetch(inc);
            fb.Completed += inc => done.TrySetResult(inc);
            // The third argument comes back on the receiving side as Incoming.X, which is why the
            // test expects 10 there.
            fa.Send(new[] { src }, FileTransfer.PurposeDrop, 10, 20);
            Assert.True(done.Task.Wait(20000));
            var got = done.Task.Result;
            Assert.Equal(10, got.X);
            // The sent folder keeps its own name under Root, so the files sit at Root/<source
            // folder name>/...
            var root = Path.Combine(got.Root, Path.GetFileName(src));
            Assert.Equal(File.ReadAllBytes(Path.Combine(src, "big.bin")), File.ReadAllBytes(Path.Combine(root, "big.bin")));
            Assert.Equal("привет", File.ReadAllText(Path.Combine(root, "sub", "note.txt")));
            Assert.True(File.Exists(Path.Combine(root, "sub", "empty")));
        }

        [Fact]
        public void CancelStopsTheSenderAndDropsTheFiles()
        {
            var (fa, fb, _) = Pair();
            var src = TempTree();
            var offered = new TaskCompletionSource<FileTransfer.Incoming>();
            bool completed = false;
            fb.Completed += _ => completed = true;
            // Fetch and CancelIncoming run back to back inside the handler, so the cancel goes out
            // before any data for that transfer has been handled.
            fb.Offered += inc => { fb.Fetch(inc); fb.CancelIncoming(inc); offered.TrySetResult(inc); };
            fa.Send(new[] { src }, FileTransfer.PurposeDrop, 0, 0);
            Assert.True(offered.Task.Wait(20000));
            // A fixed one-second pause gives data already in flight time to arrive. Completed must
            // still be false after it, and Root must not exist.
            Thread.Sleep(1000);
            Assert.False(completed);
            Assert.False(Directory.Exists(offered.Task.Result.Root));
        }

        [Fact]
        public void PathLeavingTheFolderIsRefused()
        {
            var (a, b) = ProtocolTests.Connected();
            var fb = new FileTransfer(b);
            bool offered = false;
            fb.Offered += _ => offered = true;
            Pump(b, fb);
            using (var w = new PacketWriter(Msg.FileStart))
            {
                // The fields are written in this exact order: int 7, byte 1, int 0, int 0, int 1,
                // the path, false, and the long 5. Only the first one is checked afterwards,
                // because the refusal echoes it back.
                w.Write(7); w.Write((byte)1); w.Write(0); w.Write(0);
                w.Write(1); w.Write(@"..\..\evil.txt"); w.Write(false); w.Write(5L);
                a.Post(w.ToPacket());
            }
            // No FileTransfer is attached to a, so the reply is read straight off the stream with
            // a 10-second limit.
            var reply = a.ReceiveAsync(TimeSpan.FromSeconds(10)).Result;
            Assert.Equal(Msg.FileCancel, reply.Type);
            Assert.Equal(7, reply.Reader().ReadInt32());
            // The refusal happens before Offered would be raised, so the receiver never sees the
            // offer.
            Assert.False(offered);
        }
    }
}
