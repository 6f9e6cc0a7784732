/*
 * Declares P/Invoke signatures for advapi32 calls that map a SID to an account name and back, and
 * convert between binary and string SID forms. Each call sets the last Win32 error, so after a
 * false return the caller can read the cause with Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.GroupPolicy.Utilities
{
    /// <summary>
    /// The advapi32 SID and account calls that NonUiProxies makes.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The name buffers are sized through the ref counts. A call whose buffer is too small
        /// fails and writes back the size it needs.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool LookupAccountSid(string systemName, byte[] sid, StringBuilder name, ref int nameSize,
            StringBuilder domainName, ref int domainNameSize, out int sidNameUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref int sidSize,
            StringBuilder domainName, ref int domainNameSize, out int sidNameUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(byte[] sid, out IntPtr stringSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern int GetLengthSid(IntPtr sid);
    }
}
