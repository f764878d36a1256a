/*
 * Offers files and folders to the remote side and moves their bytes over a PacketStream in both
 * directions. On the offering side, Send collects entries on a background thread and posts a
 * FileStart announcement. Handle on the receiving side turns that into an Incoming and raises
 * Offered. A Fetch call creates empty placeholders and posts FileFetch, after which the sender's
 * Push thread streams FileData chunks throttled by a byte window that each FileAck resizes, and
 * then posts FileEnd. Outgoing offers live in _outgoing, received ones in _incoming, window state
 * sits under _windowLock, and each Incoming has its own Sync monitor that WaitForData readers
 * block on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RaldeVia.Protocol;

namespace RaldeVia;

/// <summary>
/// Передача файлов и папок в обе стороны — и для буфера обмена, и по перетаскиванию.
/// 
/// Сначала отправляется только ОБЪЯВЛЕНИЕ (имена, размеры, куда бросили), а сами
/// файлы идут лишь по запросу принимающей стороны (FileFetch).
/// Папки передаются целиком — рекурсивно, со всем содержимым.
/// 
/// Данные идут по каналу полосы ПЕРЕДАЧИ (PostBulk). Каждую запись принимающая сторона
/// подтверждает; окно неподтверждённых байт растёт, пока задержка в очереди мала,
/// и уменьшается, когда она велика.
/// </summary>
internal sealed class FileTransfer : IDisposable
{
    /// <summary>
    /// Purpose is sent as a byte in FileStart: clipboard offers evict earlier unfetched ones on
    /// both sides, while drop offers also report a waiting message.
    /// </summary>
    public const byte PurposeClipboard = 1;
    public const byte PurposeDrop = 2;

    /// <summary>
    /// Data rejects any chunk longer than this, so both ends must use the same value.
    /// </summary>
    private const int ChunkSize = 32 * 1024;

    /// <summary>
    /// Each ack moves the window by that chunk's size within these bounds, e.g. starting at 64 KB,
    /// one quick ack of a 32 KB chunk raises it to 96 KB.
    /// </summary>
    private const long MinWindow = 64 * 1024;
    private const long MaxWindow = 16 * 1024 * 1024;

    // Задержка в очереди (RTT минус наименьший RTT): ниже нижней границы окно растёт,
    // выше верхней — уменьшается.
    private const double QueueLowMs = 30.0;
    /// <summary>
    /// Queue delays between 30 and 60 ms leave the window unchanged.
    /// </summary>
    private const double QueueHighMs = 60.0;

    /// <summary>
    /// Bytes posted by the current push and not yet acknowledged, guarded by _windowLock.
    /// </summary>
    private long _inFlightBytes;

    /// <summary>
    /// Only acks carrying this id affect the window, and acks for any other id are ignored.
    /// </summary>
    private int _pushId;
    /// <summary>
    /// Volatile because Reset swaps the stream while Push and Send threads may be reading it.
    /// </summary>
    private volatile PacketStream _ps;

    /// <summary>Последнее предложение из буфера обмена. Новое предложение отменяет прежнее,
    /// если его ещё не забрали.</summary>
    private Outgoing _clipboardOffer;
    /// <summary>
    /// Raised with status text from background threads and the packet handler alike.
    /// </summary>
    public event Action<string> Progress;

    /// <summary>Получено предложение файлов.</summary>
    public event Action<Incoming> Offered;

    /// <summary>Файл получен целиком.</summary>
    public event Action<Incoming> Completed;

    /// <summary>Итог вставки на удалённой стороне: успех или причина отказа.</summary>
    public event Action<bool, string> Result;

    // ---- передача ----

    private int _nextId;
   /// <summary>
   /// Both dictionaries are guarded by locking the dictionary object itself.
   /// </summary>
   private readonly Dictionary<int, Outgoing> _outgoing = new();
   private readonly Dictionary<int, Incoming> _incoming = new();
    public FileTransfer(PacketStream ps)
    {
        _ps = ps;
    }

    /// <summary>
    /// Предложить файлы удалённой стороне: отправляется только описание, содержимое — по запросу.
    /// x/y — точка сброса (для перетаскивания).
    /// </summary>
    public void Send(string[] paths, byte purpose, int x, int y)
    {
        // Runs on a background thread so scanning large folder trees does not block the caller,
        // and any error becomes a Progress message.
        var thread = new Thread(() =>
        {
            try
            {
                var entries = Collect(paths);
                // Nothing readable was found, so no announcement is posted.
                if (entries.Count == 0) return;

                // Interlocked gives concurrent Send calls distinct ids.
                var outgoing = new Outgoing { Id = Interlocked.Increment(ref _nextId), Purpose = purpose, Entries = entries };
                Outgoing evicted = null;
                lock (_outgoing)
                {
                    // Registering before posting FileStart means a FileFetch arriving right after
                    // the announcement already finds the offer.
                    _outgoing[outgoing.Id] = outgoing;
                    if (purpose == PurposeClipboard) { evicted = _clipboardOffer; _clipboardOffer = outgoing; }
                }
                // Новое предложение буфера обмена отменяет прежнее, ещё не забранное,
                // и сообщает об этом удалённой стороне.
                if (purpose == PurposeClipboard)
                {
                    // An evicted offer that was already fetched is left to finish its transfer.
                    if (evicted != null && !evicted.Fetched) Forget(evicted, true);
                }

                // FileStart layout: id, purpose, x, y, entry count, then each entry's relative
                // path, directory flag and size. Start reads them in this order.
                using (var w = new PacketWriter(Msg.FileStart, 64))
                {
                    w.Write(outgoing.Id); w.Write(purpose); w.Write(x); w.Write(y);
                    w.Write(entries.Count);
                    foreach (var e in entries) { w.Write(e.Rel); w.Write(e.Dir); w.Write(e.Size); }
                    _ps.Post(w.ToPacket());
                }
                if (purpose == PurposeDrop)
                    RaiseProgress("Отправка файлов: ожидание удалённого ПК…");
            }
            catch (Exception ex) { RaiseProgress("Ошибка передачи: " + ex.Message); }
        })
        { IsBackground = true, Name = "file-offer" };
        thread.Start();
    }

    /// <summary>Забыть предложение, отменить его передачу и (по желанию) сообщить удалённой стороне.</summary>
    private void Forget(Outgoing o, bool notify)
    {
        // Removal makes a later FileFetch for this id find nothing, and cancelling stops a Push
        // that is already queued or running.
        lock (_outgoing) _outgoing.Remove(o.Id);
        o.Cts.Cancel();
        if (notify) SendCancel(o.Id, true, "");
    }

    /// <summary>
    /// Each accepted FileFetch runs this on its own thread, and _sendLock makes pushes run one
    /// after another because they share the single window state.
    /// </summary>
    private void Push(Outgoing o)
    {
        var ct = o.Cts.Token;
        try
        {
            lock (_sendLock)
            {
                // Cancelled while waiting for an earlier push to finish.
                if (ct.IsCancellationRequested) return;      // отменено до своей очереди
                var total = o.Entries.Sum(e => e.Size);
                var meter = new ProgressMeter("Отправка", total);
                // Resets the window so acks and RTTs of a previous push do not carry over: every
                // push starts at 64 KB with no RTT baseline.
                lock (_windowLock) { _pushId = o.Id; _inFlight.Clear(); _inFlightBytes = 0; _window = MinWindow; _minRtt = double.MaxValue; }

                var buffer = new byte[ChunkSize];
                for (var i = 0; i < o.Entries.Count; i++)
                {
                    // Directories carry no data, but the loop index still counts them so indexes
                    // match the receiver's entry list.
                    if (o.Entries[i].Dir) continue;
                    // The sharing flags let other programs keep writing to or deleting the source
                    // while it is read.
                    using (var fs = new FileStream(o.Entries[i].Source, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        int read;
                        while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Blocks until the chunk fits the window, but also returns on
                            // cancellation or a closed stream, so both are checked before posting.
                            WaitWindow(read, ct);
                            if (_ps.IsClosed) return;
                            if (ct.IsCancellationRequested)                     // удалённый ПК отказался
                            {
                                SendCancel(o.Id, true, "");
                                RaiseProgress("Передача файлов отменена");
                                return;
                            }
                            // FileData layout: id, entry index, byte count, bytes, which is the
                            // order Data reads them in.
                            using (var w = new PacketWriter(Msg.FileData, read + 16))
                            {
                                w.Write(o.Id); w.Write(i); w.Write(read); w.Write(buffer, 0, read);
                                _ps.PostBulk(w.ToPacket());
                            }
                            // Add returns text at most once per 300 ms, otherwise null.
                            var p = meter.Add(read);
                            if (p != null) RaiseProgress(p);
                        }
                    }
                }
                // FileEnd is posted through PostBulk, the same call used for the data chunks,
                // after the last chunk.
                using (var w = new PacketWriter(Msg.FileEnd, 64)) { w.Write(o.Id); _ps.PostBulk(w.ToPacket()); }
                RaiseProgress("Файлы переданы (" + FormatSize(total) + ")");
            }
        }
        catch (Exception ex)
        {
            // bySender is true, so the receiver aborts its Incoming and shows the message.
            SendCancel(o.Id, true, ex.Message);
            RaiseProgress("Ошибка передачи: " + ex.Message);
        }
        finally { lock (_outgoing) _outgoing.Remove(o.Id); }
    }

    /// <summary>
    /// Waits only while something is in flight and the new chunk would overflow, so a first chunk
    /// is always allowed. For example, with a 64 KB window and two 32 KB chunks unacked, 64 + 32
    /// &gt; 64 blocks. The 100 ms wait timeout rechecks cancellation and closure.
    /// </summary>
    private void WaitWindow(int size, CancellationToken ct)
    {
        lock (_windowLock)
        {
            while (_inFlightBytes > 0 && _inFlightBytes + size > _window
                && !ct.IsCancellationRequested && !_ps.IsClosed)
                Monitor.Wait(_windowLock, 100);
            // The timestamp queued here is what OnAck measures RTT against.
            _inFlightBytes += size;
            _inFlight.Enqueue(new Sent { Ticks = Stopwatch.GetTimestamp(), Size = size });
        }
    }

    /// <summary>
    /// Acks are matched to sends in order by dequeuing the oldest record. Example: min RTT 20 ms
    /// and RTT 45 ms give a 25 ms queue delay, so the window grows, while an RTT of 100 ms gives 80
    /// ms and it shrinks.
    /// </summary>
    private void OnAck(int id)
    {
        lock (_windowLock)
        {
            if (id != _pushId || _inFlight.Count == 0) return;
            var sent = _inFlight.Dequeue();
            _inFlightBytes -= sent.Size;
            var rtt = (Stopwatch.GetTimestamp() - sent.Ticks) * 1000.0 / Stopwatch.Frequency;
            if (rtt < _minRtt) _minRtt = rtt;
            var qDelay = rtt - _minRtt;
            if (qDelay < QueueLowMs)
                _window = Math.Min(MaxWindow, _window + sent.Size);
            else if (qDelay > QueueHighMs)
                _window = Math.Max(MinWindow, _window - sent.Size);
            // Wakes WaitWindow so a sender blocked on a full window rechecks it.
            Monitor.PulseAll(_windowLock);
        }
    }

    /// <summary>
    /// Each path's last component becomes its relative name after trailing slashes are trimmed, and
    /// paths that are neither an existing folder nor an existing file are skipped.
    /// </summary>
    private static List<Entry> Collect(string[] paths)
    {
        var list = new List<Entry>();
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            // An empty name would give an entry with an empty relative path, which SafeRel on the
            // receiver rejects.
            if (string.IsNullOrEmpty(name)) continue;
            if (Directory.Exists(path)) AddDir(list, path, name);
            else if (File.Exists(path)) list.Add(new Entry { Rel = name, Size = new FileInfo(path).Length, Source = path });
        }
        return list;
    }

    /// <summary>
    /// Adds the folder entry first, then its files, then subfolders recursively, joining names with
    /// a backslash, which TopPaths relies on to find top-level items.
    /// </summary>
    private static void AddDir(List<Entry> list, string dir, string rel)
    {
        list.Add(new Entry { Rel = rel, Dir = true });
        try
        {
            foreach (var file in Directory.GetFiles(dir))
                list.Add(new Entry { Rel = rel + "\\" + Path.GetFileName(file), Size = new FileInfo(file).Length, Source = file });
            foreach (var sub in Directory.GetDirectories(dir))
                AddDir(list, sub, rel + "\\" + Path.GetFileName(sub));
        }
        catch (UnauthorizedAccessException) { /* недоступен — пропускаем */ }
    }

    /// <summary>
    /// bySender true means the offering side stops and the receiver aborts its Incoming, while
    /// false means the receiver refuses and the sender cancels its Outgoing.
    /// </summary>
    private void SendCancel(int id, bool bySender, string reason)
    {
        using (var w = new PacketWriter(Msg.FileCancel, 64)) { w.Write(id); w.Write(bySender); w.Write(reason ?? ""); _ps.Post(w.ToPacket()); }
    }

    /// <summary>Сообщить отдающей стороне итог вставки: успех или причина отказа.</summary>
    public void SendResult(int id, bool ok, string message)
    {
        using (var w = new PacketWriter(Msg.FileResult, 64)) { w.Write(id); w.Write(ok); w.Write(message ?? ""); _ps.Post(w.ToPacket()); }
    }

    /// <summary>Обработать пакет передачи файлов.</summary>
   public void Handle(Packet p)
    {
        // Every file message starts with the transfer id, read before dispatching on the type.
        using (var r = p.Reader())
        {
            var id = r.ReadInt32();
            switch (p.Type)
            {
                case Msg.FileStart:
                    // A malformed announcement, such as a negative count or an unsafe name, is
                    // answered with a refusal instead of an Offered event.
                    try { Start(id, r); }
                    catch (Exception ex) { SendCancel(id, false, ex.Message); }
                    break;

                case Msg.FileFetch:
                {
                    Outgoing o;
                    lock (_outgoing) _outgoing.TryGetValue(id, out o);
                    if (o == null) break;
                    // Marking Fetched before starting the thread keeps one offer to a single Push.
                    if (o.Fetched) break;                 // уже забирали — повторный запрос не запускает передачу снова
                    o.Fetched = true;
                    new Thread(() => Push(o)) { IsBackground = true, Name = "file-send" }.Start();
                    break;
                }

                case Msg.FileData:
                    Data(id, r);
                    break;

                case Msg.FileAck:
                    OnAck(id);
                    break;

                case Msg.FileEnd:
                    End(id);
                    break;

                case Msg.FileCancel:
                {
                    var bySender = r.ReadBoolean();
                    var why = r.ReadString();
                    // Files already received are kept because deleteFiles is false.
                    if (bySender) Abort(id, "Передача прервана" + (why.Length > 0 ? ": " + why : ""), false);
                    else
                    {
                        Outgoing o;
                        lock (_outgoing) _outgoing.TryGetValue(id, out o);
                        // Cancelling makes a running Push stop at its next chunk and a queued one
                        // return before it starts.
                        o?.Cts.Cancel();
                        if (why.Length > 0) RaiseProgress("Удалённый ПК отменил приём: " + why);
                    }
                    break;
                }
                case Msg.FileResult:
                {
                    var ok = r.ReadBoolean();
                    var message = r.ReadString();
                    Result?.Invoke(ok, message);
                    break;
                }
            }
        }
    }

    private void Start(int id, BinaryReader r)
    {
        // Reads fields in the order Send writes them. The root folder combines local time with six
        // GUID characters, so two offers in the same second get separate folders.
        var inc = new Incoming { Id = id, Purpose = r.ReadByte(), X = r.ReadInt32(), Y = r.ReadInt32() };
        inc.Root = Path.Combine(TempRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));

        var count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException("Неверное число файлов: " + count);
        for (var i = 0; i < count; i++)
        {
            var e = new Entry { Rel = r.ReadString(), Dir = r.ReadBoolean(), Size = r.ReadInt64() };
            // Checked before any path is combined with Root, so entries cannot point outside the
            // temporary folder.
            SafeRel(e.Rel);
            inc.Entries.Add(e);
            inc.Total += e.Size;
        }
        inc.Written = new long[count];
        inc.Complete = new bool[count];
        // Folders have no data, so they are complete at once and WaitForData never blocks on them.
        for (var i = 0; i < count; i++) if (inc.Entries[i].Dir) inc.Complete[i] = true;
        // Новое предложение буфера обмена вытесняет прежнее, ещё не забранное.
        Incoming evicted = null;
        lock (_incoming)
        {
            // Only an earlier unfetched clipboard offer is dropped from the dictionary, after
            // which data for its id is ignored.
            if (inc.Purpose == PurposeClipboard)
                evicted = _incoming.Values.FirstOrDefault(x => x.Purpose == PurposeClipboard && !x.Fetched);
            if (evicted != null) _incoming.Remove(evicted.Id);
            _incoming[id] = inc;
        }
        // Raised outside the lock so handlers may call back into this class.
        Offered?.Invoke(inc);
    }

    /// <summary>Забрать файлы: создать во временной папке пустые файлы и папки и попросить
    /// отдающую сторону начать передачу.</summary>
    public void Fetch(Incoming inc)
    {
        // The Sync lock makes Fetch and aborts exclusive, and a second Fetch or one after an abort
        // does nothing.
        lock (inc.Sync)
        {
            if (inc.Fetched || inc.Aborted) return;
            inc.Fetched = true;
            inc.Meter = new ProgressMeter("Приём", inc.Total);
            try
            {
                Directory.CreateDirectory(inc.Root);
                for (var i = 0; i < inc.Entries.Count; i++)
                {
                    var path = inc.PathOf(i);
                    if (inc.Entries[i].Dir) Directory.CreateDirectory(path);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.Create(path).Dispose(); }
                }
            }
            catch (Exception ex)
            {
                inc.Aborted = true;
                inc.Error = "Не удалось принять файлы: " + ex.Message;
                Monitor.PulseAll(inc.Sync);
                SendCancel(inc.Id, false, ex.Message);
                RaiseProgress(inc.Error);
                return;
            }
        }
        // The request is posted only after the placeholders exist and the lock is released.
        using (var w = new PacketWriter(Msg.FileFetch, 64)) { w.Write(inc.Id); _ps.Post(w.ToPacket()); }
        RaiseProgress(inc.Meter.Text(0));
    }

    /// <summary>Отказаться от получения: остановить отдающую сторону и удалить принятое.</summary>
    public void CancelIncoming(Incoming inc)
    {
        // The refusal goes out first, then the local state is dropped together with the temporary
        // folder.
        SendCancel(inc.Id, false, "");
        Abort(inc.Id, "Передача файлов отменена", true);
    }

    /// <summary>
    /// Checks index and length before reading any bytes. An out-of-range index or a chunk over
    /// ChunkSize aborts the whole transfer rather than skipping the chunk.
    /// </summary>
    private void Data(int id, BinaryReader r)
    {
        Incoming inc;
        lock (_incoming) _incoming.TryGetValue(id, out inc);
        if (inc == null) return;
        var index = r.ReadInt32();
        var len = r.ReadInt32();
        if (index < 0 || index >= inc.Entries.Count || len < 0 || len > ChunkSize)
        {
            string error;
            lock (inc.Sync)
            {
                if (inc.Aborted) return;
                inc.Aborted = true;
                inc.Error = "Ошибка приёма: неверный блок данных";
                error = inc.Error;
                Monitor.PulseAll(inc.Sync);
            }
            SendCancel(id, false, error);
            RaiseProgress(error);
            return;
        }
        var data = r.ReadBytes(len);

        string report;
        lock (inc.Sync)
        {
            if (inc.Aborted) return;
            try
            {
                // A new index means the sender has moved on, and since it sends entries in order,
                // all earlier ones are complete. Example: the first chunk for index 3 marks
                // entries 0 to 2 complete.
                if (index != inc.Index)
                {
                    inc.Stream?.Dispose();
                    for (var i = 0; i < index; i++) inc.Complete[i] = true;     // предыдущие записи получены целиком
                    inc.Index = index;
                    // FileMode.Create truncates the placeholder that Fetch created.
                    inc.Stream = new FileStream(inc.PathOf(index), FileMode.Create, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                }
                inc.Stream.Write(data, 0, data.Length);
                // Flushing before Written grows lets a reader that WaitForData wakes actually read
                // the reported bytes.
                inc.Stream.Flush();
                inc.Written[index] += data.Length;
                inc.Done += data.Length;
                report = inc.Meter.Add(data.Length);

                // подтверждение каждой записи — по нему отдающая сторона подбирает окно
                using (var w = new PacketWriter(Msg.FileAck, 64)) { w.Write(id); w.Write(data.Length); _ps.Post(w.ToPacket()); }
            }
            catch (Exception ex)
            {
                inc.Aborted = true;
                inc.Error = "Ошибка записи: " + ex.Message;
                report = inc.Error;
                SendCancel(id, false, ex.Message);
            }
            // Waiters are woken both after a successful write and after a failure, so they see new
            // data or the abort.
            Monitor.PulseAll(inc.Sync);
        }
        if (report != null) RaiseProgress(report);
    }

    /// <summary>
    /// Removing the entry first makes late data or cancel messages for this id no-ops, then every
    /// entry is marked complete and waiters are woken.
    /// </summary>
    private void End(int id)
    {
        Incoming inc;
        lock (_incoming)
        {
            if (!_incoming.TryGetValue(id, out inc)) return;
            _incoming.Remove(id);
        }
        lock (inc.Sync)
        {
            inc.Stream?.Dispose();
            inc.Stream = null;
            for (var i = 0; i < inc.Complete.Length; i++) inc.Complete[i] = true;
            inc.Finished = true;
            Monitor.PulseAll(inc.Sync);
        }
        RaiseProgress("Файлы получены (" + FormatSize(inc.Total) + ")");
        Completed?.Invoke(inc);
    }

    /// <summary>
    /// Progress is reported only for offers that were fetched, so dropping an unaccepted offer
    /// stays silent.
    /// </summary>
    private void Abort(int id, string message, bool deleteFiles)
    {
        Incoming inc;
        lock (_incoming)
        {
            if (!_incoming.TryGetValue(id, out inc)) return;
            _incoming.Remove(id);
        }
        bool wasFetched;
        lock (inc.Sync)
        {
            wasFetched = inc.Fetched;
            inc.Stream?.Dispose();
            inc.Stream = null;
            inc.Aborted = true;
            inc.Error = message;
            Monitor.PulseAll(inc.Sync);
        }
        if (deleteFiles) TryDelete(inc.Root);
        if (wasFetched) RaiseProgress(message);
    }

    /// <summary>Относительный путь без пустых частей, переходов наверх и недопустимых символов.</summary>
    private static void SafeRel(string rel)
    {
        // Rejects empty parts, "." and "..", and any invalid filename character. For example,
        // "a\..\b" and "a\\b" both throw.
        foreach (var part in rel.Split('\\', '/'))
            if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Недопустимое имя файла: " + rel);
    }

    /// <summary>Подчищает временные папки, оставшиеся после аварийного завершения: всё старше суток.</summary>
    public static void CleanupOld()
    {
        // Age is judged by folder creation time, and every failure is ignored.
        try
        {
            if (!Directory.Exists(TempRoot)) return;
            foreach (var dir in Directory.GetDirectories(TempRoot))
                if (DateTime.Now - Directory.GetCreationTime(dir) > TimeSpan.FromDays(1)) TryDelete(dir);
        }
        catch { }
    }

    private static void TryDelete(string dir)
    {
        try { Directory.Delete(dir, true); } catch { }
    }

    private void RaiseProgress(string text) => Progress?.Invoke(text);

    public static string FormatSize(long bytes)
    {
        // Sizes under 1 MiB are shown in KB with one decimal, e.g. 1536 gives 1.5 КБ and 512 gives
        // 0.5 КБ.
        if (bytes < 1 << 20) return (bytes / 1024.0).ToString("0.#") + " КБ";
        if (bytes < 1 << 30) return (bytes / 1024.0 / 1024).ToString("0.#") + " МБ";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " ГБ";
    }

    public void Dispose()
    {
        // Ends every transfer in both directions with the session-over message.
        Abort("Сеанс завершён");
    }

    public void Reset(PacketStream ps)
    {
        // All transfers on the old stream are aborted before the new stream is used.
        Abort("Связь прерывалась — повторите передачу");
        _ps = ps;
    }

    /// <summary>
    /// Wakes any Push waiting on the window, cancels and forgets every outgoing offer, and marks
    /// each incoming one aborted so WaitForData throws. Temporary files are left in place.
    /// </summary>
    private void Abort(string reason)
    {
        lock (_windowLock)
        {
            Monitor.PulseAll(_windowLock);
        }
        lock (_outgoing)
        {
            foreach (var o in _outgoing.Values) o.Cts.Cancel();
            _outgoing.Clear();
        }
        Incoming[] all;
        lock (_incoming)
        {
            all = _incoming.Values.ToArray();
            _incoming.Clear();
        }
        foreach (var inc in all)
            lock (inc.Sync)
            {
                inc.Stream?.Dispose();
                inc.Aborted = true;
                inc.Error = reason;
                Monitor.PulseAll(inc.Sync);
            }
    }

    /// <summary>
    /// Every received transfer gets a subfolder here, and CleanupOld scans this folder.
    /// </summary>
    public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "RaldeVia");

    private readonly object _sendLock = new();          // передачи идут по очереди
    private readonly object _windowLock = new();
    private readonly Queue<Sent> _inFlight = new();
    /// <summary>
    /// Current limit on unacknowledged bytes, between MinWindow and MaxWindow.
    /// </summary>
    private long _window = MinWindow;
    /// <summary>
    /// The smallest RTT seen during the current push, which is the baseline for queue delay.
    /// </summary>
    private double _minRtt = double.MaxValue;

    /// <summary>
    /// One posted chunk: send timestamp and byte count, queued until its ack.
    /// </summary>
    private sealed class Sent { public long Ticks; public int Size; }

    // ---------------- передаваемая сторона ----------------

    public sealed class Entry
    {
        public string Rel;       // относительный путь вместе с именем
        public bool Dir;
        public long Size;
        public string Source;
    }

    /// <summary>
    /// Fetched is set by the FileFetch handler and read when a newer clipboard offer decides
    /// whether to evict this one.
    /// </summary>
    private sealed class Outgoing
    {
        public int Id;
        public byte Purpose;
        public List<Entry> Entries;
        public bool Fetched;
        public CancellationTokenSource Cts = new();
    }

    // ---------------- принимаемая сторона ----------------

    public sealed class Incoming
    {
        public int Id;
        public byte Purpose;
        public int X, Y;
        public string Root;
        public long Total;
        public List<Entry> Entries = new();
        internal long[] Written;                         // по каждому файлу: сколько уже записано
        internal bool[] Complete;                        // файл получен целиком (папки — сразу)
        internal long Done;
        internal readonly object Sync = new();
        /// <summary>
        /// Starting at -1 makes the first data chunk open a stream even for index 0.
        /// </summary>
        internal int Index = -1;
        internal FileStream Stream;
        internal bool Fetched, Finished, Aborted;
        internal string Error;
        internal ProgressMeter Meter;

        /// <summary>
        /// Rel uses backslashes, which Path.Combine leaves as part of the combined path.
        /// </summary>
        public string PathOf(int index) => Path.Combine(Root, Entries[index].Rel);

        /// <summary>Верхний уровень списка: файлы и папки без вложенности.</summary>
        public string[] TopPaths =>
            Entries.Where(e => e.Rel.IndexOf('\\') < 0).Select(e => Path.Combine(Root, e.Rel)).ToArray();

        public bool IsFinished { get { lock (Sync) return Finished; } }
        public bool IsFetched { get { lock (Sync) return Fetched; } }
        public bool IsComplete(int index) { lock (Sync) return Complete[index]; }

        /// <summary>Дождаться, пока в файле будет больше pos байт или он будет получен целиком. Прерванная передача — исключение.</summary>
        public long WaitForData(int index, long pos)
        {
            // Returns how many bytes of the file are written so far, and the caller may read up to
            // that point. Example: with pos 0 and nothing written it waits, and after one 32 KB
            // chunk it returns 32768. The 1 s timeout rechecks the flags.
            lock (Sync)
            {
                while (true)
                {
                    if (Aborted) throw new IOException(Error ?? "Передача прервана");
                    if (Written[index] > pos || Complete[index]) return Written[index];
                    Monitor.Wait(Sync, 1000);
                }
            }
        }
    }
}

/// <summary>
/// Ход передачи: процент, объём, скорость и оставшееся время. Строка обновляется не чаще
/// раза в 300 мс.
/// </summary>
internal sealed class ProgressMeter
{
    /// <summary>
    /// The clock and the tick timer both start here, so speed is averaged from construction.
    /// </summary>
    public ProgressMeter(string verb, long total)
    {
        _verb = verb;
        _total = total;
    }

    public long Done => _done;
    public long Total => _total;
    /// <summary>
    /// A zero or negative total counts as 100%.
    /// </summary>
    public int Percent => _total <= 0 ? 100 : (int)Math.Min(100, _done * 100 / _total);

    /// <summary>Учесть переданные байты; строка хода — не чаще раза в 300 мс, иначе null.</summary>
    public string Add(long bytes)
    {
        // Bytes are always counted, even when the returned text is null because of the rate limit.
        _done += bytes;
        if (_tick.ElapsedMilliseconds < 300) return null;
        _tick.Restart();
        return Text(_done);
    }

    /// <summary>
    /// Speed is the average since construction and ETA is remaining bytes divided by it. Example:
    /// 10 MB in 5 s gives 2 MB/s, and 30 MB left gives 15 s, shown as 0:15. Both are omitted during
    /// the first second.
    /// </summary>
    public string Text(long done)
    {
        var text = $"{_verb} файлов: {Percent}% ({FileTransfer.FormatSize(done)} из {FileTransfer.FormatSize(_total)})";
        var seconds = _clock.Elapsed.TotalSeconds;
        if (seconds >= 1 && done > 0)
        {
            var speed = done / seconds;
            text += " · " + FileTransfer.FormatSize((long)speed) + "/с";
            if (_total > done) text += " · осталось " + FormatEta((_total - done) / speed);
        }
        return text;
    }

    public static string FormatEta(double seconds)
    {
        // Rounds to whole seconds with a minimum of 1 and adds hours only when needed, e.g. 3725 s
        // gives 1:02:05.
        var t = TimeSpan.FromSeconds(Math.Max(1, Math.Round(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : t.ToString("m\\:ss");
    }

    private readonly string _verb;
    private readonly long _total;
    private long _done;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Only rate-limits Add and is restarted each time a line is returned.
    /// </summary>
    private readonly Stopwatch _tick = Stopwatch.StartNew();
}
