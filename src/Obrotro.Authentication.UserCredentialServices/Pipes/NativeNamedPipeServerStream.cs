/*
 * Wraps a NamedPipeServerStream and passes every read and write straight through to it. On Windows
 * it puts an access list built from an SDDL string on the pipe, and it lets a handler run under
 * the connected client's identity. A server calls WaitForConnection, then exchanges data through
 * Stream, which is the object itself. While the client is connected it may call RunAsClient, and
 * it ends with Disconnect so the same instance can wait for the next client. RunAsClient looks up
 * the client's process id and image path before impersonating, so both lookups run under the
 * server's own identity.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.Authentication.UserCredentialServices.Pipes
{
    /// <summary>
    /// A server pipe instance whose access is given by an SDDL string, and that can run code as its client.
    /// Where pipes have no access control list (Mono on Unix, where a pipe is a Unix domain socket) the pipe
    /// is created without one; the callers' own checks in RunAsClient still run.
    /// </summary>
    public class NativeNamedPipeServerStream : Stream, IPipeInstance
    {
        /// <summary>
        /// The only state: every Stream member and pipe operation forwards to it, and Dispose
        /// releases it.
        /// </summary>
        private readonly NamedPipeServerStream _pipe;

        public NativeNamedPipeServerStream(string pipeName, int maxInstances, string sddl)
        {
            // Only Windows NT gets the PipeSecurity overload. The other branch builds the same
            // two-way, byte-mode pipe with maxInstances but no access list. Both use
            // PipeOptions.None, so WaitForConnection, Read and Write block.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var security = new PipeSecurity();
                // SetSecurityDescriptorSddlForm throws on a malformed SDDL string, so a bad string
                // fails construction before any pipe is created.
                security.SetSecurityDescriptorSddlForm(sddl);
                // The two zeros are the in and out buffer sizes, which leave buffer sizing to the
                // system.
                _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
            }
            else
            {
                _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.None);
            }
        }

        /// <summary>
        /// Impersonates the connected client and calls action with its process id and image path.
        /// </summary>
        public void RunAsClient(Action<int, string> action)
        {
            uint processId;
            // A failure raises a Win32Exception carrying the error code captured through
            // SetLastError.
            if (!GetNamedPipeClientProcessId(_pipe.SafePipeHandle, out processId))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            string processName;
            // The image path is best-effort: if the process has exited, or its main module can't
            // be read, the path is empty instead of an error.
            try
            {
                using (var process = Process.GetProcessById((int)processId))
                {
                    processName = process.MainModule.FileName;
                }
            }
            catch (Exception)
            {
                processName = string.Empty;
            }

            // An impersonation failure throws before action runs. Once impersonation succeeds, the
            // finally below undoes it even when action throws.
            if (!ImpersonateNamedPipeClient(_pipe.SafePipeHandle))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                action((int)processId, processName);
            }
            finally
            {
                // Returns the thread to the server's identity; without it the thread would keep
                // the client's token after RunAsClient returns.
                RevertToSelf();
            }
        }

        /// <summary>
        /// Returns the wrapper itself, so IPipeInstance callers read and write through the
        /// overrides below.
        /// </summary>
        public Stream Stream
        {
            get { return this; }
        }

        public void WaitForConnection()
        {
            _pipe.WaitForConnection();
        }

        public void Disconnect()
        {
            // Disconnect on an unconnected pipe throws InvalidOperationException, hence the check;
            // a second call does nothing.
            if (_pipe.IsConnected)
            {
                _pipe.Disconnect();
            }
        }

        public override bool CanRead { get { return _pipe.CanRead; } }
        /// <summary>
        /// A pipe is a sequence of bytes with no position, so seeking, length and position throw
        /// NotSupportedException.
        /// </summary>
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return _pipe.CanWrite; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { _pipe.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return _pipe.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) { _pipe.Write(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pipe.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All three imports set SetLastError, so Marshal.GetLastWin32Error reports their failures.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateNamedPipeClient(SafePipeHandle pipe);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();
    }
}
