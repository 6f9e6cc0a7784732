/*
 * Exposes a .NET Stream through the COM IStream interface, so native code can read, write, seek,
 * resize and query it. The wrapper owns the stream and closes it on Dispose. Each call goes
 * straight to the wrapped stream at its current position. The optional out pointers receive counts
 * or positions only when they are non-zero. Write, CopyTo and Stat read Position or Length, so
 * they need a seekable stream; Clone, Commit, region locking and Revert throw
 * NotImplementedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Obrotro.GroupPolicy.Utilities
{
    public class ComStream : IStream, IDisposable
    {
        /// <summary>
        /// Shared by every IStream call, so reads, writes and seeks all move one position; it is
        /// disposed together with this wrapper.
        /// </summary>
        private readonly Stream _stream;

        public ComStream(Stream stream)
        {
            if (stream == null)
            {
                Log.Tracer.TraceError("ComStream.cs-23");
                throw new ArgumentNullException(nameof(stream));
            }

            _stream = stream;
        }

        #region Implements IStream       

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            Log.Tracer.TraceEntry($"ComStream.cs-31 {cb}");
            // Reports the count actually read, which can be less than cb near the end of the
            // stream, unless the caller passed no place for it.
            var bytesRead = _stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, bytesRead);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            Log.Tracer.TraceEntry($"ComStream.cs-37 {dlibMove} {dwOrigin}");
            // The COM origin code is cast straight to SeekOrigin, whose values 0, 1 and 2 are
            // Begin, Current and End; the resulting absolute position is written back as 64 bits.
            var newPosition = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, newPosition);
            }
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            // Allocates no more than what is left in the stream and copies it in a single read;
            // cb is unsigned in IStream, so a caller copying everything may pass its maximum.
            var buffer = new byte[Math.Min((ulong)cb, (ulong)(_stream.Length - _stream.Position))];
            // Example: Length 100, Position 40 and cb 1000 give a 60-byte buffer, and this read
            // moves the position to 100.
            var numOfBytesRead = _stream.Read(buffer, 0, buffer.Length);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbRead, numOfBytesRead);
            }
            // Both counts are 64-bit here, where the target's Write fills only the low 32 bits of
            // pcbWritten, so its high half is cleared first.
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt64(pcbWritten, 0);
            }
            pstm.Write(buffer, numOfBytesRead, pcbWritten);
            Log.Tracer.TraceExit($"ComStream.cs-47 {cb}");
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            var originalPosition = _stream.Position;
            _stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
            {
                // The count is measured by how far Position moved rather than taken from cb, which
                // needs a seekable stream.
                Marshal.WriteInt32(pcbWritten, (int)(_stream.Position - originalPosition));
            }
            Log.Tracer.TraceExit($"ComStream.cs-55 {cb}");
        }

        public void SetSize(long libNewSize)
        {
            _stream.SetLength(libNewSize);
            Log.Tracer.TraceExit($"ComStream.cs-61 {libNewSize}");
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            Log.Tracer.TraceEntry($"ComStream.cs-66 {grfStatFlag} {_stream.Length}");
            // Only the type, size and access mode are filled; the name, times and other fields
            // stay at their defaults.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG
            {
                type = 2,
                cbSize = _stream.Length,
                grfMode = _stream.CanWrite ? 2 : 0
            };
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotImplementedException();
        }

        public void Commit(int grfCommitFlags)
        {
            throw new NotImplementedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException();
        }

        public void Revert()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Implements IDisposable

        /// <summary>
        /// Nothing is released when disposing is false, since the stream is managed and this class
        /// has no finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stream.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
