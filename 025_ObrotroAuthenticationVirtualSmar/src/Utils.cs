/*
 * Reads the Windows logon session id of a token through GetTokenInformation with the
 * TokenSessionId class. The parameterless overload uses the current Windows identity and disposes
 * it afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public static class Utils
    {
        public static int GetSessionId()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return GetSessionId(identity);
            }
        }

        public static int GetSessionId(WindowsIdentity identity)
        {
            IntPtr pSessionId = IntPtr.Zero;
            try
            {
                // Holds the 4-byte session id. The finally block frees it even when the call fails
                // or the read throws.
                pSessionId = Marshal.AllocCoTaskMem(4);
                int pBytesReturned;
                if (!GetTokenInformation(identity.Token, TokenSessionId, pSessionId, 4, out pBytesReturned))
                {
                    // A failed query becomes an access-denied exception, so session checks that
                    // call this fail closed.
                    throw new VirtualSmartcardException("Access Denied: [Session: <error retrieving TokenSessionId>]");
                }
                return Marshal.ReadInt32(pSessionId);
            }
            finally
            {
                if (pSessionId != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pSessionId);
                }
            }
        }

        [DllImport("advapi32.dll")]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

        private const int TokenSessionId = 12;
    }
}
