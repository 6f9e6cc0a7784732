/*
 * Manages Windows HTTP Server API URL reservations (URL ACLs) through P/Invoke calls on
 * NativeMethods. Each public reservation method first makes sure the API is initialized for
 * configuration use. It then lists the current reservations to decide whether to add or delete
 * one, so nothing is done when the machine already matches. Native calls that return a nonzero
 * code become a Win32Exception in ExceptionWrapper, which logs and rethrows it. Input structures
 * are marshalled into CoTaskMem buffers that each helper frees after its native call, and Dispose
 * ends the API session opened in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obrotro.Fma.Sdk.Utilities.Config
{       
    public partial class HttpApi : IDisposable
    {
        /// <summary>
        /// True from a successful HttpInitialize until Dispose. It stops the API from being
        /// initialized twice and tells Dispose whether HttpTerminate is owed.
        /// </summary>
        private bool initialized;

        public HttpApi()
        {
            // Initializes eagerly, so a failing HttpInitialize surfaces as a Win32Exception thrown
            // from the constructor.
            Initialize();
        }

        ~HttpApi()
        {
            // Runs with disposing set to false, which skips the terminate branch in Dispose(bool).
            Dispose(false);
        }

        private void Initialize()
        {
            // Idempotent thanks to the flag. The public methods call this again because Dispose
            // clears the flag, so an instance used after Dispose initializes again.
            if (!initialized)
            {
                ExceptionWrapper(HttpInitialize);
                // Set only after the wrapper returns; if HttpInitialize fails, the exception skips
                // this line and the next call retries.
                initialized = true;
            }
        }

        /// <summary>
        /// Runs a native call and treats any nonzero return as a Win32 error code. For example, a
        /// result of 5 becomes new Win32Exception(5), whose NativeErrorCode and system message are
        /// logged together with the delegate's method before the bare throw rethrows it with its
        /// stack intact.
        /// </summary>
        private static void ExceptionWrapper(CallWrapper operation)
        {
            try
            {
                uint result = operation();
                if (result != 0)
                {
                    throw new Win32Exception(Convert.ToInt32(result));
                }
            }
            catch (Win32Exception e)
            {
                Log.TraceMsg("Operation '{0}' result ({1}) message ({2})", operation.Method, e.NativeErrorCode, e.Message);
                throw;
            }
            catch (Exception e)
            {
                // Exceptions thrown by the call itself, such as marshalling failures inside a
                // wrapper, are logged and rethrown unchanged.
                Log.TraceMsg("Operation '{0}' exception: {1}", operation.Method, e);
                throw;
            }
        }

        /// <summary>
        /// Adds a reservation only when the exact URL string is not already listed. The check is
        /// case-sensitive, because List.Contains uses the default string comparison.
        /// </summary>
        public void ReserveUrl(string url, string sddl)
        {
            Log.TraceMsg("ReserveUrl(url={0}, sddl={1})", url, sddl);

            Initialize();

            ICollection<string> aclReservations = EnumerateUrlReservations();
            if (!aclReservations.Contains(url))
            {
                try
                {
                    ExceptionWrapper(() => HttpSetServiceConfigurationWrapper(url, sddl));
                    Log.TraceMsg("Finished reserving url={0}", url);
                }
                catch (Win32Exception w32ex)
                {
                    // Native error 0xB7 is swallowed, so that code counts as success. Any other
                    // code propagates to the caller.
                    if (w32ex.NativeErrorCode != 0xB7)
                        throw;
                }
            }
            else
            {
                Log.TraceMsg("url={0} already reserved. Taking no action.", url);
            }
        }

        /// <summary>
        /// Deletes the reservation only if the exact URL is listed. Unlike ReserveUrl, every native
        /// failure here propagates.
        /// </summary>
        public void RemoveUrlReservation(string url, string sddl)
        {
            Log.TraceMsg("RemoveUrlReservation(url={0}, sddl={1})", url, sddl);

            Initialize();

            ICollection<string> aclReservations = EnumerateUrlReservations();
            if (aclReservations.Contains(url))
            {
                ExceptionWrapper(() => HttpDeleteServiceConfigurationWrapper(url, sddl));
                Log.TraceMsg("Finished removing url={0}", url);
            }
            else
            {
                Log.TraceMsg("url={0} not found in list of reserved URL's. Taking no action.", url);
            }
        }

        /// <summary>
        /// For each component, the reservations are brought in line with its plain URL and optional
        /// secure URL. Any reservation sharing the plain URL's path is dropped first, then both
        /// URLs are reserved with the given descriptor.
        /// </summary>
        public void ReserveUrls(IList<ComponentUrl> inputUrls, string sddl)
        {
            Log.TraceMsg("ReserveUrls(inputUrls.Count={0}, sddl={1})", inputUrls.Count, sddl);

            Initialize();

            foreach (ComponentUrl componentUrl in inputUrls)
            {
                // Enumerated again for every component, so changes made for earlier components in
                // the list are seen.
                ICollection<string> aclReservations = EnumerateUrlReservations();

                // && binds tighter than ||: work is done when the plain URL is missing, or when a
                // secure URL is given and is missing.
                if (!aclReservations.Contains(componentUrl.Url) ||
                    (componentUrl.SslUrl != null) && !aclReservations.Contains(componentUrl.SslUrl))
                {
                    // we have to remove url reservations with the same path but on a different port
                    // this can happen when a user changes a default url
                    foreach (string reservedUrl in aclReservations)
                    {
                        // This compares the whole path, so it also matches this component's own plain
                        // URL when only the secure one was missing. That reservation is removed
                        // here and re-created below.
                        if (string.Equals(UrlPath(reservedUrl), UrlPath(componentUrl.Url), StringComparison.OrdinalIgnoreCase))
                        {
                            RemoveUrlReservation(reservedUrl, sddl);
                        }
                    }

                    // reserve the missing url
                    ReserveUrl(componentUrl.Url, sddl);
                    
                    // reserve a secure url if it exists
                    if (componentUrl.SslUrl != null)
                    {
                        ReserveUrl(componentUrl.SslUrl, sddl);
                    }
                }
            }
        }

        /// <summary>
        /// SDDL strings to pass as the sddl argument. Each is a DACL with one access-allowed ACE
        /// granting generic execute (GX) to a single SID.
        /// </summary>
        public static class SampleDescriptors
        {
            public const string NetworkService = @"D:(A;;GX;;;S-1-5-20)";
            public const string WorkstationAgentService = @"D:(A;;GX;;;S-1-5-80-3034156332-2544749427-1608259134-1317875859-4063208518)";
        }

        /// <summary>
        /// Holds the unmanaged buffer built by GetConfig together with its byte size, as needed by
        /// the set and delete calls.
        /// </summary>
        private class ConfigRecord
        {
            public IntPtr InputConfigInfo { get; set; }
            public int Size { get; set; }
            public NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET Config { get; set; }
        }
        
        /// <summary>
        /// A native call returning a Win32 status, where 0 means success to ExceptionWrapper.
        /// </summary>
        private delegate uint CallWrapper();

        /// <summary>
        /// Walks the reservation table by index, with tokens 0, 1, 2 and so on, until GetNextUrl
        /// returns null. A machine with no reservations yields an empty list.
        /// </summary>
        private static ICollection<string> EnumerateUrlReservations()
        {
            ICollection<string> reservationList = new List<string>();
            uint token = 0;
            string url = null;

            try
            {
                while ((url = GetNextUrl(token++)) != null)
                {
                    reservationList.Add(url);
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("GetNextUrl exception: {0}", e);
                throw;
            }

            return reservationList;
        }

        private static string UrlPath(string url)
        {
            int scheme = url.IndexOf("://", StringComparison.Ordinal);
            int slash = scheme < 0 ? -1 : url.IndexOf('/', scheme + 3);
            return slash < 0 ? string.Empty : url.Substring(slash);
        }

        private static uint HttpInitialize()
        {
            // Opens the API for configuration calls only, matching the flag that HttpTerminate
            // passes.
            return NativeMethods.HttpInitialize(NativeMethods.version, NativeMethods.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
        }

        private static uint HttpTerminate()
        {
            return NativeMethods.HttpTerminate(NativeMethods.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
        }

        // Get the next url reservation or null if there are none left
        private static string GetNextUrl(uint token, IDictionary<string, string> sddls = null)
        {
            // A query-next request returns the single record at position dwToken.
            NativeMethods.HTTP_SERVICE_CONFIG_URLACL_QUERY inputQueryConfig = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_QUERY();
            inputQueryConfig.QueryDesc = NativeMethods.HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
            inputQueryConfig.KeyDesc = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_KEY("");
            inputQueryConfig.dwToken = token;
            int size = Marshal.SizeOf(typeof(NativeMethods.HTTP_SERVICE_CONFIG_URLACL_QUERY));
            IntPtr pInputQueryConfig = Marshal.AllocCoTaskMem(size);
            Marshal.StructureToPtr(inputQueryConfig, pInputQueryConfig, false);

            // The first call uses a zero-length buffer only to learn the required size through
            // actualOutputSize.
            IntPtr pOutputConfigInfo = Marshal.AllocCoTaskMem(0);
            int actualOutputSize = 0;
            try
            {
                uint result = NativeMethods.HttpQueryServiceConfiguration(IntPtr.Zero,
                                                                          NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                                          pInputQueryConfig,
                                                                          size,
                                                                          pOutputConfigInfo,
                                                                          0,
                                                                          out actualOutputSize,
                                                                          IntPtr.Zero);

                // The size probe fails with insufficient buffer, so the empty buffer is swapped
                // for one of the reported size and the query is repeated.
                if (result == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeCoTaskMem(pOutputConfigInfo);
                    pOutputConfigInfo = Marshal.AllocCoTaskMem(Convert.ToInt32(actualOutputSize));

                    result = NativeMethods.HttpQueryServiceConfiguration(IntPtr.Zero,
                                                                         NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                                         pInputQueryConfig,
                                                                         size,
                                                                         pOutputConfigInfo,
                                                                         actualOutputSize,
                                                                         out actualOutputSize,
                                                                         IntPtr.Zero);
                }

                Marshal.FreeCoTaskMem(pInputQueryConfig);

                if (result == NativeMethods.NO_ERROR)
                {
                    // Convert output config to .Net struct   
                    NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET outputConfig = (NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(pOutputConfigInfo, typeof(NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET));
                    // When a dictionary is passed, each URL's descriptor is recorded too, with a
                    // repeated URL overwriting the earlier entry. EnumerateUrlReservations passes
                    // none.
                    if (sddls != null) sddls[outputConfig.KeyDesc.UrlPrefix] = outputConfig.ParamDesc.StringSecurityDescriptor;
                    return outputConfig.KeyDesc.UrlPrefix;
                }
                else if (result == NativeMethods.ERROR_NO_MORE_ITEMS)
                {
                    // End of the table, which ends the loop in EnumerateUrlReservations.
                    return null;
                }

                throw new Win32Exception(Convert.ToInt32(result), "HttpQueryServiceConfiguration failed");
            }
            finally
            {
                // Frees whichever output buffer is current, the empty one or its larger
                // replacement, on every path including the throw.
                Marshal.FreeCoTaskMem(pOutputConfigInfo);
            }
        }

        /// <summary>
        /// GetConfig allocates the input buffer, and it is freed right after the native call. The
        /// raw status goes back to ExceptionWrapper.
        /// </summary>
        private static uint HttpSetServiceConfigurationWrapper(string url, string sddl)
        {
            ConfigRecord record = GetConfig(url, sddl);
            uint result = NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero,
                                                                    NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                                    record.InputConfigInfo,
                                                                    record.Size,
                                                                    IntPtr.Zero);
            Marshal.FreeCoTaskMem(record.InputConfigInfo);
            return result;
        }

        private static uint HttpDeleteServiceConfigurationWrapper(string url, string sddl)
        {
            ConfigRecord record = GetConfig(url, sddl);
            uint result = NativeMethods.HttpDeleteServiceConfiguration(IntPtr.Zero,
                                                                       NativeMethods.HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                                                       record.InputConfigInfo,
                                                                       record.Size,
                                                                       IntPtr.Zero);
            Marshal.FreeCoTaskMem(record.InputConfigInfo);
            return result;
        }

        /// <summary>
        /// Marshals the URL and descriptor into a newly allocated CoTaskMem block. The caller owns
        /// the returned pointer and must free it, as both wrappers do.
        /// </summary>
        private static ConfigRecord GetConfig(string url, string sddl)
        {
            NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET inputConfig = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET();
            inputConfig.KeyDesc = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_KEY(url);
            inputConfig.ParamDesc = new NativeMethods.HTTP_SERVICE_CONFIG_URLACL_PARAM(sddl);

            IntPtr pInputConfigInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(NativeMethods.HTTP_SERVICE_CONFIG_URLACL_SET)));
            Marshal.StructureToPtr(inputConfig, pInputConfigInfo, false);

            return new ConfigRecord()
            {
                InputConfigInfo = pInputConfigInfo,
                Size = Marshal.SizeOf(inputConfig),
                Config = inputConfig
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Terminates only on explicit disposal of an initialized instance. HttpTerminate's status
        /// is ignored and any exception swallowed, so disposal does not throw from here and the
        /// flag is always cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && initialized)
            {
                try
                {
                    HttpTerminate();
                }
                catch (Exception)
                {
                }
                initialized = false;
            }
        }
    }
}
