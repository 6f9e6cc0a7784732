/*
 * Holds stream helpers: a chunked copy, gzip compression and decompression for files, streams and
 * byte arrays, zip extraction through the Windows shell, and a Streamer that forwards text from
 * one reader to several writers. The stream overloads of Compress and Decompress do their copying
 * through StreamExtensions.CopyTo, and the file overloads only open and close files around them.
 * Streamer runs a read–write loop on asynchronous delegate callbacks. Each chunk read into its one
 * shared buffer is written to all writers at once, and the next read starts only after every write
 * has finished and been flushed. Callers call BeginStreaming and then block on CompleteEvent,
 * which is set at end of input, after a cancel request, or after an error that is kept in Error.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using BriveTor.ASM.Common;

namespace BriveTor.ASM.Common
{
    internal static class StreamExtensions
    {
        /// <summary>
        /// Copies everything from the source's current position into destination. Both streams stay
        /// open and unflushed, and the caller still owns them.
        /// </summary>
        public static void CopyTo( this Stream source, Stream destination )
        {
            if( source == null ) { throw new ArgumentNullException( "source" ); }

            // One buffer is reused for every chunk, and only the count actually read is written,
            // so a short last read writes just its bytes.
            byte[] buffer = new byte[ 81920 ];
            while( true )
            {
                int read = source.Read( buffer, 0, buffer.Length );
                // Read returns 0 only at end of stream, so a short nonzero read does not end the
                // loop.
                if( read == 0 ) { break; }

                destination.Write( buffer, 0, read );
            }
        }
    }

    /// <summary>
    /// Gzip helpers. The stream overloads do the work and the file overloads only manage the files
    /// around them.
    /// </summary>
    public class Compression
    {
        public static void Compress( Stream source, Stream destination )
        {
            // leaveOpen is true. Disposing the GZipStream writes the gzip trailer into destination
            // without closing it, so the caller must keep using destination only after this block
            // ends.
            using( System.IO.Compression.GZipStream zip =
                new System.IO.Compression.GZipStream( destination, System.IO.Compression.CompressionMode.Compress, true ) )
            {
                StreamExtensions.CopyTo( source, zip );
            }
        }

        public static void Compress( string sourceFile, string destinationFile )
        {
            // FileShare.ReadWrite lets the source be read while another handle has it open for
            // writing. File.Create creates the destination or truncates an existing one.
            using( Stream source = System.IO.File.Open( sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
            using( Stream destination = System.IO.File.Create( destinationFile ) )
            {
                Compress( source, destination );
            }
        }

        public static void Decompress( string sourceFile, string destinationFile )
        {
            if( sourceFile == null ) { throw new ArgumentNullException( "sourceFile" ); }
            if( destinationFile == null ) { throw new ArgumentNullException( "destinationFile" ); }

            using( Stream source = System.IO.File.Open( sourceFile, FileMode.Open, FileAccess.Read ) )
            using( Stream destination = System.IO.File.Create( destinationFile ) )
            {
                Decompress( source, destination );
            }
        }

        public static void Decompress( Stream source, Stream destination )
        {
            // No leaveOpen argument is passed, so disposing the GZipStream also closes source.
            using( System.IO.Compression.GZipStream decompression = new System.IO.Compression.GZipStream( source, System.IO.Compression.CompressionMode.Decompress ) )
            {
                StreamExtensions.CopyTo( decompression, destination );
            }
        }

        /// <summary>
        /// Returns the whole decompressed data in an array of exactly its size. If the data fits
        /// the first buffer, it is trimmed and returned after one pass. Otherwise the input is
        /// decompressed once to count the bytes and a second time into an array of that counted
        /// size.
        /// </summary>
        public static void UnGzipBytes( byte[] gzipped_file_data, out byte[] array, out int length )
        {
            const int initial_size = 1000000;

            // The first buffer is five times the input size, capped at 1,000,000 bytes. A 100-byte
            // input gives 500 bytes, and any input of 200,000 bytes or more gets the cap.
            int initial_read_size = Math.Min( gzipped_file_data.Length * 5, initial_size );
            array = new byte[initial_read_size];
            int output_data_length = 0;

            using( var compress = new System.IO.Compression.GZipStream( new MemoryStream( gzipped_file_data ), System.IO.Compression.CompressionMode.Decompress ) )
            {
                int bytes_read = compress.Read( array, 0, initial_read_size );
                output_data_length += bytes_read;
                while( bytes_read != 0 && output_data_length < initial_read_size )
                {
                    bytes_read = compress.Read( array, output_data_length, initial_read_size - output_data_length );
                    output_data_length += bytes_read;
                }

                // The first buffer is filled until it is full or the data ends; GZipStream may
                // return fewer bytes than asked before it reaches the end.
                if( output_data_length < initial_read_size )
                {
                    // The data ended before the buffer filled, so the result is cut to size. For
                    // example, 320 bytes decompressed into a 500-byte buffer return a 320-byte
                    // array.
                    var actual_array = new byte[output_data_length];
                    System.Array.Copy( array, actual_array, output_data_length );
                    array = actual_array;
                    length = array.Length;
                    return;
                }

                // The buffer filled, so the total size is still unknown. Decompression continues
                // into the same buffer, overwriting it, only to count the remaining bytes.
                while( ( bytes_read = compress.Read( array, 0, initial_read_size ) ) != 0 )
                {
                    output_data_length += bytes_read;
                }
            }

            // The second pass restarts decompression from the start of the input. For example,
            // 1,000,000 bytes from the first read plus 2,000,000 counted gives a 3,000,000-byte
            // array. This pass also runs when the data exactly filled the first buffer.
            array = new byte[output_data_length];

            using( var compress = new System.IO.Compression.GZipStream( new MemoryStream( gzipped_file_data ), System.IO.Compression.CompressionMode.Decompress ) )
            {
                // A single Read may return fewer than output_data_length bytes, so read until
                // the array is full.
                int offset = 0;
                int n;
                while( offset < output_data_length && ( n = compress.Read( array, offset, output_data_length - offset ) ) != 0 )
                {
                    offset += n;
                }
            }

            // On both return paths, length equals array.Length.
            length = array.Length;
        }

        /// <summary>
        /// Decompresses into a temporary file instead of memory and returns it positioned at its
        /// start. The caller owns the returned stream, and closing it deletes the file because of
        /// DeleteOnClose.
        /// </summary>
        public static Stream UnGzipBytesToStream( byte[] gzipped_file_data )
        {
            using( var compress = new System.IO.Compression.GZipStream( new MemoryStream( gzipped_file_data ), System.IO.Compression.CompressionMode.Decompress ) )
            {
                // GetTempFileName has already created an empty file, so FileMode.Open finds it,
                // and FileShare.None keeps other handles off it while it is open.
                FileStream fs = new FileStream( Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 8, FileOptions.DeleteOnClose );
                const int read_size = 1024 * 1 /*1K read chunck*/;
                byte[] temp = new byte[read_size];

                int bytes_read = compress.Read( temp, 0, read_size );
                while( bytes_read != 0 )
                {
                    fs.Write( temp, 0, bytes_read );
                    bytes_read = compress.Read( temp, 0, read_size );
                }

                // Rewinds so the caller reads from the first decompressed byte.
                fs.Seek( 0, SeekOrigin.Begin );

                return fs;
            }
        }

        public static void ZipExtract( string zip_filename, string dst_folder )
        {
            //msdn.microsoft.com/library/bb787866(VS.85).aspx
            //msdn.microsoft.com/en-us/library/bb787866(VS.85).aspx
            //Options = 512 | 1024 | 4 (hide UI elements)
            ZipExtract( zip_filename, dst_folder, 512 | 1024 | 4 );
        }

        //Extract a zip file using shell libraries
        public static void ZipExtract( string zip_filename, string dst_foldername, int options )
        {
            // These are late-bound COM calls on Shell.Application. Namespace is called for the
            // destination folder and for the zip file, Items lists the zip's contents, and
            // CopyHere copies those items into the destination using the given option flags.
            object objApp = Activator.CreateInstance( Type.GetTypeFromProgID( "Shell.Application" ) );
            object objDst_Folder = objApp.GetType().InvokeMember( "Namespace", System.Reflection.BindingFlags.InvokeMethod, null, objApp, new object[] { dst_foldername } );

            object objSrc_Folder = objApp.GetType().InvokeMember( "Namespace", System.Reflection.BindingFlags.InvokeMethod, null, objApp, new object[] { zip_filename } );
            object objSrc_Items = objSrc_Folder.GetType().InvokeMember( "Items", System.Reflection.BindingFlags.InvokeMethod, null, objSrc_Folder, new object[] { } );

            objDst_Folder.GetType().InvokeMember( "CopyHere", System.Reflection.BindingFlags.InvokeMethod, null, objDst_Folder, new object[] { objSrc_Items, options } );

            // Each COM object obtained above is released explicitly, the application object last.
            System.Runtime.InteropServices.Marshal.ReleaseComObject( objDst_Folder );
            System.Runtime.InteropServices.Marshal.ReleaseComObject( objSrc_Items );
            System.Runtime.InteropServices.Marshal.ReleaseComObject( objSrc_Folder );
            System.Runtime.InteropServices.Marshal.ReleaseComObject( objApp );
        }
    }

    /// <summary>
    /// Pumps text from one TextReader to any number of TextWriters asynchronously. CompleteEvent
    /// and the cancel event are never reset, so one instance covers one streaming run.
    /// </summary>
    public sealed class Streamer
    {
        private const int _buff_size = 4096;
        private readonly TextReader _src;
        private readonly TextWriter[] _output_streams;
        /// <summary>
        /// Reads and writes share this buffer. Reusing it works only because the next read starts
        /// after every write of the previous chunk has completed.
        /// </summary>
        private readonly char[] _buff = new char[ _buff_size ];
        /// <summary>
        /// Set on a callback thread when the loop fails. Read it through Error once CompleteEvent
        /// is signaled.
        /// </summary>
        private Exception _error;
        /// <summary>
        /// Checked after each chunk has been written, so a cancel takes effect between chunks.
        /// </summary>
        private readonly ManualResetEvent _cancel_event;

        private delegate int ReadDelegate( char[] buffer, int index, int count );
        private delegate void WriteDelegate( char[] buffer, int index, int count );

        /// <summary>
        /// EndInvoke must be called on the same delegate instance that began the call. That is why
        /// reads keep _readDelegate and each write's delegate is kept in write_data.
        /// </summary>
        private ReadDelegate _readDelegate;
        private WriteDelegate _writeDelegate;

        /// <summary>
        /// Starts unsignaled and is set once: at end of input, after a cancel, or after an error.
        /// It is a public field, so callers wait on it directly.
        /// </summary>
        public ManualResetEvent CompleteEvent;
        public Streamer( TextReader src, params TextWriter[] output_streams )
        {
            _src = src;
            _output_streams = output_streams;
            CompleteEvent = new ManualResetEvent( false );
            _cancel_event = new ManualResetEvent( false );
        }
        /// <summary>
        /// Starts the first asynchronous read and returns at once. Each read completion schedules
        /// the next one, so the loop continues on callback threads.
        /// </summary>
        public void BeginStreaming()
        {
            _readDelegate = _src.Read;
            _readDelegate.BeginInvoke( _buff, 0, _buff.Length, ReadCallback, null );
        }
        /// <summary>
        /// Only sets the flag. The chunk in progress is still written and flushed, and a pending
        /// read is not interrupted.
        /// </summary>
        public void RequestCancel()
        {
            _cancel_event.Set();
        }

        public Exception Error
        {
            get { return _error; }
        }

        private void ReadCallback( IAsyncResult result )
        {
            try
            {
                // EndInvoke rethrows any exception from TextReader.Read, which then reaches the
                // catch below.
                int bytes_read = _readDelegate.EndInvoke( result );

                // A read of 0 means the reader is exhausted.
                if( bytes_read == 0 )
                {
                    CompleteEvent.Set();
                    return;
                }

                var write_data = new List<KeyValuePair<WriteDelegate, IAsyncResult>>();

                // Starts one asynchronous write per writer over the same buffer range, so all
                // writers receive the chunk in parallel.
                foreach( TextWriter sw in _output_streams )
                {
                    _writeDelegate = sw.Write;
                    IAsyncResult r = _writeDelegate.BeginInvoke( _buff, 0, bytes_read, null, null );
                    write_data.Add( new KeyValuePair<WriteDelegate, IAsyncResult>( _writeDelegate, r ) );
                }

                // Blocks this callback until every write has finished, before the buffer can be
                // refilled.
                WaitHandle.WaitAll( write_data.Select( a => a.Value.AsyncWaitHandle ).ToArray() );

                // write_data is in the same order as _output_streams, so index i pairs each
                // EndInvoke with the matching writer's Flush. EndInvoke rethrows any exception
                // from that write.
                for( int i = 0; i < write_data.Count; i++ )
                {
                    write_data[i].Key.EndInvoke( write_data[i].Value );
                    _output_streams[i].Flush();
                }

                // After a cancel, streaming stops and CompleteEvent is set so a waiter on it
                // is released.
                if( _cancel_event.WaitOne( 0, true ) )
                {
                    CompleteEvent.Set();
                    return;
                }

                //Read the next chunk of data
                _readDelegate.BeginInvoke( _buff, 0, _buff.Length, ReadCallback, null );
            }
            catch( Exception ex )
            {
                // Any failure stops the loop: no further read is started, the exception is kept
                // for Error, and waiters are released.
                _error = ex;
                try
                {
                    CompleteEvent.Set();
                }
                catch { }
            }
        }
    }
}
