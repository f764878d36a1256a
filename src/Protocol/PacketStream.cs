using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RaldeVia.Protocol
{
    /// <summary>
    /// Packet transport with a single writer and a send queue.
    ///
    /// Design: all sending goes through one pump that processes packets one at a time,
    /// so a frame is never interleaved with a keystroke or an ACK. Post() is non-blocking:
    /// the caller places a packet in the queue and the pump writes it to the stream.
    /// A slow channel does not block anything - the frame senders see QueuedBytes and skip
    /// unnecessary frames.
    /// </summary>
    public sealed class PacketStream : IDisposable
    {
        /// <summary>
        /// Done is set only by SendAsync; Post and PostBulk items have nothing to complete.
        /// </summary>
        private sealed class Item
        {
            public byte[] Data;
            public TaskCompletionSource<bool> Done;
        }

        private readonly Stream _s;
        private readonly ConcurrentQueue<Item> _queue = new ConcurrentQueue<Item>();
        private readonly ConcurrentQueue<Item> _bulk = new ConcurrentQueue<Item>();
        /// <summary>
        /// This header buffer is reused by every receive, so only one ReceiveAsync may run at a
        /// time.
        /// </summary>
        private readonly byte[] _header = new byte[Wire.HeaderSize];
        /// <summary>
        /// Set by EnableEncryption on another thread and read by the pump and by receive, hence
        /// volatile.
        /// </summary>
        private volatile RecordCipher _sendCipher;
        private volatile RecordCipher _recvCipher;
        /// <summary>
        /// 1 while a pump task owns writing; taken with CompareExchange.
        /// </summary>
        private int _pumping;
        private long _queuedBytes;
        /// <summary>
        /// TickCount wraps around, and IdleMilliseconds subtracts unchecked, so the difference
        /// stays right across the wrap.
        /// </summary>
        private int _lastRead = Environment.TickCount;
        private volatile bool _closed;

        public PacketStream(Stream s) { _s = s; }

        public Stream BaseStream { get { return _s; } }
        public bool IsClosed { get { return _closed; } }

        private async Task ReadExactAsync(byte[] buf, int offset, int count, CancellationToken ct)
        {
            while (count > 0)
            {
                int n = await _s.ReadAsync(buf, offset, count, ct).ConfigureAwait(false);
                if (n <= 0) throw new EndOfStreamException("Соединение закрыто");
                // Any received byte resets the idle time, even partway through a packet.
                _lastRead = Environment.TickCount;
                offset += n;
                count -= n;
            }
        }

        /// <summary>Milliseconds since any byte was received.</summary>
        public int IdleMilliseconds { get { return unchecked(Environment.TickCount - _lastRead); } }

        /// <summary>How many bytes are waiting to go out. The senders skip frames while this is high.</summary>
        public long QueuedBytes { get { return Interlocked.Read(ref _queuedBytes); } }

        /// <summary>Called once if the channel dies underneath us. Pending Posts are dropped from then on.</summary>
        public event Action<Exception> Faulted;

        /// <summary>
        /// Turn on per-packet encryption. Each direction has its own key and MAC key, so a
        /// record captured coming back cannot be replayed going up.
        /// </summary>
        public void EnableEncryption(byte[] sendEnc, byte[] sendMac, byte[] recvEnc, byte[] recvMac)
        {
            // Both counters start at zero, so both sides must switch at the same point in the
            // packet sequence. The pump reads _sendCipher per item, so packets still queued at
            // this moment go out sealed.
            _sendCipher = new RecordCipher(sendEnc, sendMac);
            _recvCipher = new RecordCipher(recvEnc, recvMac);
        }

        /// <summary>Ставит пакет в очередь без ожидания. Не блокирует.</summary>
        public void Post(byte[] packet)
        {
            Enqueue(new Item { Data = packet });
        }

        /// <summary>
        /// A bulk packet: it goes out only when no ordinary packet is waiting.
        /// Used for the picture, so input and acknowledgements are never stuck behind it.
        /// </summary>
        public void PostBulk(byte[] packet)
        {
            if (_closed) return;
            // Counted like ordinary packets, but bulk items carry no Done and cannot be awaited.
            Interlocked.Add(ref _queuedBytes, packet.Length);
            _bulk.Enqueue(new Item { Data = packet });
            StartPump();
        }

        /// <summary>Ставит пакет в очередь и ждёт, пока он будет записан в поток.</summary>
        public Task SendAsync(byte[] packet)
        {
            // The pump completes Done. Without asynchronous continuations, the awaiting caller's
            // code would run inline on the pump and delay the next write.
            var item = new Item { Data = packet, Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously) };
            Enqueue(item);
            return item.Done.Task;
        }

        private void Enqueue(Item item)
        {
            if (_closed)
            {
                if (item.Done != null) item.Done.TrySetException(new ObjectDisposedException("PacketStream"));
                return;
            }
            // Counted before enqueueing so QueuedBytes never misses a queued packet. The pump
            // later subtracts the same plaintext length, not the sealed size.
            Interlocked.Add(ref _queuedBytes, item.Data.Length);
            _queue.Enqueue(item);
            StartPump();
        }

        private void StartPump()
        {
            // Only one pump runs. A caller that loses the exchange relies on the running pump to
            // pick up its item.
            if (Interlocked.CompareExchange(ref _pumping, 1, 0) == 0)
                Task.Run(PumpAsync);
        }

        private async Task PumpAsync()
        {
            // Kept outside the loop so a failed write can fail the SendAsync that waits on it.
            Item item = null;
            try
            {
                while (true)
                {
                    // The ordinary queue is checked first on every pass, so a Post that arrives
                    // during a bulk write goes out next.
                    if (_queue.TryDequeue(out item) || _bulk.TryDequeue(out item))
                    {
                        // Sealed at the moment it goes out: the counter has to match the order
                        // in which the peer reads the records.
                        var cipher = _sendCipher;
                        if (cipher == null)
                        {
                            await _s.WriteAsync(item.Data, 0, item.Data.Length).ConfigureAwait(false);
                        }
                        else
                        {
                            var rec = cipher.Seal(item.Data);
                            await _s.WriteAsync(rec.Array, rec.Offset, rec.Count).ConfigureAwait(false);
                        }
                        Interlocked.Add(ref _queuedBytes, -item.Data.Length);
                        // Flush only when the queue is empty - so several packets go out in one write
                        // when they arrived together (typing), and immediately when they are sparse
                        // (otherwise Nagle would add 40-200 ms of latency).
                        if (_queue.IsEmpty && _bulk.IsEmpty) await _s.FlushAsync().ConfigureAwait(false);
                        if (item.Done != null) item.Done.TrySetResult(true);
                        continue;
                    }
                    // The queue is empty: release the baton, but check again - Post could slip
                    // between the empty check and the exit.
                    Interlocked.Exchange(ref _pumping, 0);
                    // If another StartPump took the flag in between, that pump carries on and this
                    // one exits.
                    if ((_queue.IsEmpty && _bulk.IsEmpty) || Interlocked.CompareExchange(ref _pumping, 1, 0) != 0)
                        return;
                }
            }
            catch (Exception ex)
            {
                // A write failure fails the item being written, closes the channel and raises
                // Faulted once.
                if (item != null && item.Done != null) item.Done.TrySetException(ex);
                Fail(ex);
            }
        }

        public async Task<Packet> ReceiveAsync(CancellationToken ct)
        {
            var cipher = _recvCipher;
            if (cipher != null)
            {
                return await ReceiveEncryptedAsync(cipher, ct).ConfigureAwait(false);
            }
            await ReadExactAsync(_header, 0, Wire.HeaderSize, ct).ConfigureAwait(false);
            // Plain frame: a type byte, then an int32 little-endian body length. For example,
            // bytes 0x20 0x05 0x00 0x00 0x00 mean type 32 with a 5-byte body.
            int len = _header[1] | (_header[2] << 8) | (_header[3] << 16) | (_header[4] << 24);
            // A negative value means the top bit of byte 4 was set.
            if (len < 0 || len > Wire.MaxMessage)
                throw new InvalidDataException("Слишком большой пакет: " + len);
            var data = new byte[len];
            if (len > 0) await ReadExactAsync(data, 0, len, ct).ConfigureAwait(false);
            return new Packet((Msg)_header[0], data);
        }

        private async Task<Packet> ReceiveEncryptedAsync(RecordCipher cipher, CancellationToken ct)
        {
            // Encrypted frame: only the 4-byte record length is sent, and it covers iv, ciphertext
            // and tag.
            await ReadExactAsync(_header, 0, 4, ct).ConfigureAwait(false);
            int len = _header[0] | (_header[1] << 8) | (_header[2] << 16) | (_header[3] << 24);
            if (!RecordCipher.IsValidLength(len))
                throw new InvalidDataException("Неверная длина зашифрованного пакета: " + len);
            // Layout is 8 counter bytes, 4 length bytes, then the len bytes from offset 12.
            var rec = new byte[RecordCipher.SeqSize + 4 + len];
            // The length goes after the 8 counter bytes; Open fills those from its own count.
            Buffer.BlockCopy(_header, 0, rec, RecordCipher.SeqSize, 4);
            await ReadExactAsync(rec, 12, len, ct).ConfigureAwait(false);
            var plain = cipher.Open(rec);
            // The decrypted content is itself a plain frame, and its inner length must match
            // exactly.
            if (plain.Length < Wire.HeaderSize) throw new InvalidDataException("Неверный пакет");
            int payloadLen = plain[1] | (plain[2] << 8) | (plain[3] << 16) | (plain[4] << 24);
            if (payloadLen != plain.Length - Wire.HeaderSize) throw new InvalidDataException("Неверный пакет");
            var data = new byte[payloadLen];
            Buffer.BlockCopy(plain, Wire.HeaderSize, data, 0, payloadLen);
            return new Packet((Msg)plain[0], data);
        }

        /// <summary>Пакет с таймаутом для переговоров при подключении.</summary>
        public async Task<Packet> ReceiveAsync(TimeSpan timeout)
        {
            // Cancellation at the deadline is reported as TimeoutException.
            using (var cts = new CancellationTokenSource(timeout))
            {
                try
                {
                    return await ReceiveAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException("Нет ответа");
                }
            }
        }

        private void Fail(Exception ex)
        {
            if (_closed) return;
            Dispose();
            // Raised after Dispose, so handlers already see IsClosed and the pending SendAsync
            // tasks already failed.
            var handler = Faulted;
            if (handler != null) handler(ex);
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            // Errors while closing the underlying stream are ignored.
            try { _s.Dispose(); } catch { }
            Item item;
            while (_queue.TryDequeue(out item))
                if (item.Done != null) item.Done.TrySetException(new ObjectDisposedException("PacketStream"));
        }
    }
}
