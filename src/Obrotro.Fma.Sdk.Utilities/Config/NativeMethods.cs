/*
 * P/Invoke signatures and structs for the HTTP Server API's service configuration functions,
 * covering URL reservations. HttpInitialize must be called with HTTP_INITIALIZE_CONFIG before the
 * set, delete or query functions, and HttpTerminate with the same flag afterwards. Those functions
 * take a pointer to a marshalled SET or QUERY struct and its size in bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>
    /// The HTTP Server API (httpapi.dll, http.sys) calls that HttpApi makes to keep URL reservations.
    /// Windows only: elsewhere the first call fails with DllNotFoundException.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The functions return these Win32 codes directly: NO_ERROR is success, and
        /// ERROR_NO_MORE_ITEMS ends an enumeration.
        /// </summary>
        public const uint NO_ERROR = 0;
        public const uint ERROR_INSUFFICIENT_BUFFER = 122;
        public const uint ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// Selects configuration use, as opposed to server use, in HttpInitialize and
        /// HttpTerminate.
        /// </summary>
        public const uint HTTP_INITIALIZE_CONFIG = 2;

        /// <summary>
        /// Passed by value to HttpInitialize.
        /// </summary>
        public static readonly HTTPAPI_VERSION version = new HTTPAPI_VERSION(1, 0);

        /// <summary>
        /// Values must equal the native enumeration; the URLACL structs below belong to
        /// HttpServiceConfigUrlAclInfo.
        /// </summary>
        public enum HTTP_SERVICE_CONFIG_ID
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo = 1,
            HttpServiceConfigUrlAclInfo = 2
        }

        /// <summary>
        /// Exact looks up one prefix; Next walks all reservations, with dwToken counting 0, 1, 2
        /// and so on until ERROR_NO_MORE_ITEMS.
        /// </summary>
        public enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext = 1
        }

        /// <summary>
        /// Two 16-bit fields, so the struct travels as a single 32-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;

            public HTTPAPI_VERSION(ushort major, ushort minor)
            {
                HttpApiMajorVersion = major;
                HttpApiMinorVersion = minor;
            }
        }

        /// <summary>
        /// With the Unicode char set and LPWStr, the prefix marshals as a pointer to a UTF-16
        /// string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string UrlPrefix;

            public HTTP_SERVICE_CONFIG_URLACL_KEY(string urlPrefix)
            {
                UrlPrefix = urlPrefix;
            }
        }

        /// <summary>
        /// The reservation's access rights as a security descriptor string in SDDL form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string StringSecurityDescriptor;

            public HTTP_SERVICE_CONFIG_URLACL_PARAM(string securityDescriptor)
            {
                StringSecurityDescriptor = securityDescriptor;
            }
        }

        /// <summary>
        /// Field order must match the native struct, key before parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }

        /// <summary>
        /// For Next, KeyDesc is unused and dwToken selects the entry; for Exact, KeyDesc names the
        /// prefix.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// SetLastError is set, but these functions report failure through their return code.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpTerminate(uint flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// On ERROR_INSUFFICIENT_BUFFER, pReturnLength holds the bytes needed, so the caller can
        /// allocate that much and call again.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpQueryServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, IntPtr pInputConfigInfo, int inputConfigInfoLength, IntPtr pOutputConfigInfo, int outputConfigInfoLength, out int pReturnLength, IntPtr pOverlapped);
    }
}
