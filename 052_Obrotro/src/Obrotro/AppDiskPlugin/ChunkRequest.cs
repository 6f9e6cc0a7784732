/*
 * Describes one chunk of a file to fetch, with its offset, size, file name and task id, and
 * rebuilds it from raw bytes by way of unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.AppDiskPlugin
{
    public struct ChunkRequest
    {
        private int offset;

        public int Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        private int size;

        public int Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Marshaled as a fixed 512-character inline buffer, so the name adds to the size that
        /// FromBytes copies.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        private string filename;

        public string FileName
        {
            get { return filename; }
            set { filename = value; }
        }

        private Guid _taskId;

        public Guid TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }

        public static ChunkRequest FromBytes(byte[] byteArray)
        {
            ChunkRequest ret = new ChunkRequest();
            int size = Marshal.SizeOf(ret);
            IntPtr ptrData = Marshal.AllocHGlobal(size);
            // The array must hold at least that many bytes; any bytes beyond that count are
            // ignored.
            Marshal.Copy(byteArray, 0, ptrData, size);
            ret = (ChunkRequest)Marshal.PtrToStructure(ptrData, ret.GetType());
            Marshal.FreeHGlobal(ptrData);
            return ret;
        }
    }
}
