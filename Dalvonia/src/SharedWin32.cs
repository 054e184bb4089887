using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Dalvonia
{
    /// <summary>
    /// Stands in for shlwapi's SHCreateStreamOnFile: the IStream it gives reads a FileStream.
    /// </summary>
    public static class SharedWin32
    {
        private const uint STGM_SHARE_DENY_WRITE = 0x20;
        private const uint STGM_SHARE_DENY_NONE = 0x40;

        public static int SHCreateStreamOnFile(string pszFile, uint grfMode, ref IStream ppstm)
        {
            FileShare enumShare = (grfMode & STGM_SHARE_DENY_NONE) != 0 ? FileShare.ReadWrite : (grfMode & STGM_SHARE_DENY_WRITE) != 0 ? FileShare.Read : FileShare.None;
            ppstm = new FileIStream(new FileStream(pszFile, FileMode.Open, FileAccess.Read, enumShare));
            return 0;
        }

        /// <summary>
        /// An IStream over a FileStream (read and seek, what ComStreamWrapper calls).
        /// </summary>
        private class FileIStream : IStream
        {
            private readonly FileStream _oStream;

            public FileIStream(FileStream oStream)
            {
                _oStream = oStream;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int nRead = _oStream.Read(pv, 0, cb);
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbRead, nRead);
                }
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                long lPosition = _oStream.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != IntPtr.Zero)
                {
                    Marshal.WriteInt64(plibNewPosition, lPosition);
                }
            }

            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
                pstatstg.cbSize = _oStream.Length;
                pstatstg.pwcsName = _oStream.Name;
            }

            public void Commit(int grfCommitFlags)
            {
                _oStream.Close();
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void SetSize(long libNewSize) { throw new NotSupportedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void Revert() { throw new NotSupportedException(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
        }
    }

    /// <summary>
    /// A read-only Stream over an IStream; closing it releases the file (Commit).
    /// </summary>
    public class ComStreamWrapper : Stream
    {
        private IStream _oStream;
        private readonly IntPtr _pResult = Marshal.AllocHGlobal(8);

        public ComStreamWrapper(IStream oStream)
        {
            _oStream = oStream;
        }

        public override bool CanRead { get { return _oStream != null; } }
        public override bool CanSeek { get { return _oStream != null; } }
        public override bool CanWrite { get { return false; } }

        public override long Length
        {
            get
            {
                System.Runtime.InteropServices.ComTypes.STATSTG oStat;
                _oStream.Stat(out oStat, 1);
                return oStat.cbSize;
            }
        }

        public override long Position
        {
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] arrRead = offset == 0 ? buffer : new byte[count];
            _oStream.Read(arrRead, count, _pResult);
            int nRead = Marshal.ReadInt32(_pResult);
            if (offset != 0)
            {
                Buffer.BlockCopy(arrRead, 0, buffer, offset, nRead);
            }
            return nRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _oStream.Seek(offset, (int)origin, _pResult);
            return Marshal.ReadInt64(_pResult);
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (_oStream != null)
            {
                _oStream.Commit(0);
                _oStream = null;
                Marshal.FreeHGlobal(_pResult);
            }
            base.Dispose(disposing);
        }
    }
}
