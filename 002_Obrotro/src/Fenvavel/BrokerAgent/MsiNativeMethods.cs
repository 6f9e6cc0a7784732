using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// P/Invoke declarations for msi.dll.
    /// </summary>
    internal static class MsiNativeMethods
    {
        /// <summary>
        /// Follows functions from msi.h are exported by msi.dll
        /// Refer to: http://msdn.microsoft.com/en-us/library/aa372003(VS.85).aspx
        /// msi.dll public API is available since win2000 onwards
        ///
        /// This function can be used, after providing the needed componentSet identifier
        /// to check the state/'existence' of an MSI installer's product on the VDA
        /// ex: VDA.x86 component belongs to a unique set of components shared by all VDA
        /// installation flavors. Therefore it is important to note that saying the VDA.x86
        /// component is installed for an admin install based VDA of 64 bit flavor - does not make sense but is true :)
        ///
        /// It can also be used to check the installed location of any MSI identified by a component
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern MsiInstallstate MsiLocateComponent(
            [MarshalAs(UnmanagedType.LPWStr)]
                string component,
            [MarshalAs(UnmanagedType.LPWStr)] [Out]
                StringBuilder path,
            ref int pathSize);

        /// <summary>
        /// Enum timestamp of the argument returned by the msi api
        /// http://msdn.microsoft.com/en-us/library/aa370066(VS.85).aspx
        /// </summary>
        public enum MsiInstallstate
        {
            /// <summary>
            /// The negative values are failure or not-available states; only 0 and above describe
            /// an actual component state.
            /// </summary>
            INSTALLSTATE_NOTUSED = -7, // component disabled
            INSTALLSTATE_BADCONFIG = -6, // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5, // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4, // run from source, source is unavailable
            /// <summary>
            /// MOREDATA means the path buffer was too small; pathSize then holds the needed size,
            /// so retry with a larger StringBuilder.
            /// </summary>
            INSTALLSTATE_MOREDATA = -3, // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2, // invalid function argument
            INSTALLSTATE_UNKNOWN = -1, // unrecognized product or feature

            //Returned by MsiQueryComponentState on MSI Installer 2.0 and below or by MsiLocateComponent
            INSTALLSTATE_BROKEN = 0, // broken
            INSTALLSTATE_ADVERTISED = 1, // advertised feature
            /// <summary>
            /// REMOVED has the same value as ADVERTISED (1), so a switch over this enum cannot have
            /// cases for both, and ToString may return either name.
            /// </summary>
            INSTALLSTATE_REMOVED = 1, // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2, // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3, // installed on local drive
            INSTALLSTATE_SOURCE = 4, // run from source, CD or net
            /// <summary>
            /// The numbering must match msi.h exactly, because the native return value is cast
            /// straight to this enum.
            /// </summary>
            INSTALLSTATE_DEFAULT = 5 // use default, local or source
        }
    }
}
