using System;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The names this machine goes by: its own and its domain's.</summary>
    public static class ComputerName
    {
        private const int NetSetupDomainName = 3;

        /// <summary>
        /// The machine's NetBIOS name; for a clustered service, the cluster's network name, which
        /// Windows then hands out as the computer name.
        /// </summary>
        public static string LogicalComputerName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>The DNS name of the Active Directory domain the machine belongs to; null when it is in none.</summary>
        public static string ActiveDirectoryDomain
        {
            get
            {
                try
                {
                    return Domain.GetComputerDomain().Name;
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    return null;
                }
            }
        }

        /// <summary>The NetBIOS name of the machine's domain (null when not domain joined), read when Value is.</summary>
        public static Lazy<string> EvaluateMachineNetBiosDomain()
        {
            return new Lazy<string>(() =>
            {
                IntPtr buffer;
                int status;
                int result = NetGetJoinInformation(null, out buffer, out status);
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                try
                {
                    return status == NetSetupDomainName ? Marshal.PtrToStringUni(buffer) : null;
                }
                finally
                {
                    NetApiBufferFree(buffer);
                }
            });
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int bufferType);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
    }
}
