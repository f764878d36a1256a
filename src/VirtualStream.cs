/*
 * Exposes one entry of an incoming file transfer as a COM IStream over its temporary file, which
 * may still be filling. Read asks the transfer through WaitForData how far the entry's data
 * reaches, reads from a file handle opened on first use, and closes that handle once the end is
 * reached or a read comes up short. Seek, Clone and Stat work from the position field and the
 * entry's declared size and name. Write, SetSize, CopyTo and the region locks throw
 * STG_E_INVALIDFUNCTION, while Commit and Revert do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;

namespace RaldeVia
{
    /// <summary>
    /// The temp file viewed as a COM stream. Reading blocks, while the sender catches
    /// up. Write is rejected because paste only reads.
    /// </summary>
    internal sealed class VirtualStream : IStream
    {
        private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);

        private readonly FileTransfer.Incoming _inc;
        private readonly int _index;
        private FileStream _file;
        private long _pos;

        public VirtualStream(FileTransfer.Incoming inc, int index)
        {
            _inc = inc;
            _index = index;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int got = 0;
            // The declared size of the entry decides below when the stream counts as finished.
            long size = _inc.Entries[_index].Size;
            while (got < cb)
            {
                long avail = _inc.WaitForData(_index, _pos);
                // When no data lies past the current position, the loop ends with whatever was
                // read so far, which may be zero bytes.
                if (avail <= _pos) break;                   // the whole file has been read
                // The handle shares read, write and delete, so the file can still be written and
                // removed while this stream holds it open.
                if (_file == null)
                    _file = new FileStream(_inc.PathOf(_index), FileMode.Open, FileAccess.Read,
                                           FileShare.ReadWrite | FileShare.Delete);
                // The position is set on every pass because Seek changes only _pos, not the file
                // handle.
                _file.Position = _pos;
                // The count is capped by the rest of the request and by the bytes known to exist;
                // with cb 4096, _pos 1000 and avail 3000, at most 2000 are read.
                int n = _file.Read(pv, got, (int)Math.Min(cb - got, avail - _pos));
                if (n <= 0) break;
                got += n; _pos += n;
                // The loop stops once the declared size is reached and the transfer reports the
                // entry complete.
                if (_pos >= size && _inc.IsComplete(_index)) break;
            }
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, got);
            // After the handle is closed, a later Read opens it again at _pos.
            if (got < cb || _pos >= size) CloseFile();      // last byte read: let go for the destination
        }

        public void Seek(long offset, int origin, IntPtr newPosition)
        {
            long size = _inc.Entries[_index].Size;
            // Origin 0 counts from the start, 1 from the current position, anything else from the
            // declared size; positions past the end are accepted, and only negative ones throw.
            long p = origin == 1 ? _pos + offset : origin == 0 ? offset : size + offset;
            if (p < 0) throw new COMException("Seek", STG_E_INVALIDFUNCTION);
            _pos = p;
            if (newPosition != IntPtr.Zero)
                Marshal.WriteInt64(newPosition, p);
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags)
        {
            // With flag bit 1 (STATFLAG_NONAME) set the name stays null; otherwise it is the
            // file-name part of the entry's relative path.
            stat = new System.Runtime.InteropServices.ComTypes.STATSTG
            {
                type = 2,                                   // STGTY_STREAM
                cbSize = _inc.Entries[_index].Size,
                pwcsName = (flags & 1) != 0 ? null : Path.GetFileName(_inc.Entries[_index].Rel)
            };
        }

        public void Clone(out IStream clone)
        {
            // The clone starts at the same position but opens its own handle on first read, so the
            // two positions then move independently.
            clone = new VirtualStream(_inc, _index) { _pos = _pos };
        }

        private void CloseFile()
        {
            if (_file != null) _file.Dispose();
            _file = null;
        }

        // Everything below mirrors the real interface so Explorer recognises
        // the object as a stream, and rejects what should not be allowed.

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new COMException("Write", STG_E_INVALIDFUNCTION);
        public void SetSize(long libNewSize) => throw new COMException("SetSize", STG_E_INVALIDFUNCTION);
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new COMException("CopyTo", STG_E_INVALIDFUNCTION);
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("LockRegion", STG_E_INVALIDFUNCTION);
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("UnlockRegion", STG_E_INVALIDFUNCTION);
    }
}
