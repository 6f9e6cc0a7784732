namespace Obrotro.MetaInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.DirectoryServices.ActiveDirectory;

    /// <summary>
    /// The helpers that the setup wizard's pages (054) call.
    /// </summary>
    public static partial class CoreUtilities
    {
        /// <summary>
        /// The outcome of the connector's test of a controller address.
        /// </summary>
        public enum TestAddressResult
        {
            SUCCESS,
            ADDRESS_EMPTY,
            CONNECT_FAILURE,
            UNEXPECTED_ERROR
        }

        /// <summary>
        /// Checks a controller address before it is tested: true (with the result and its message) when it is refused,
        /// else false with the host to test.
        /// </summary>
        public static bool ValidateAddress(string address, out string errorMessage, out string host, out TestAddressResult result)
        {
            host = address?.Trim();
            if (string.IsNullOrEmpty(host))
            {
                errorMessage = Properties.Resources.TestAddressErrorAddressEmpty;
                result = TestAddressResult.ADDRESS_EMPTY;
                return true;
            }

            errorMessage = string.Empty;
            result = TestAddressResult.SUCCESS;
            return false;
        }

        /// <summary>
        /// The wizard's exit: the WPF application ends and the setup returns.
        /// </summary>
        public static void ExitAction() => System.Windows.Application.Current?.Shutdown();

        public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

        /// <summary>
        /// Starts a program without waiting for it; false when it could not be started.
        /// </summary>
        public static bool RunProcessAsync(string fileName, string arguments, bool useShellExecute, ProcessWindowStyle windowStyle)
        {
            try
            {
                Process.Start(new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = useShellExecute, WindowStyle = windowStyle })?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Log.TraceErr("Could not start {0}: {1}", fileName, ex.Message);
                return false;
            }
        }

        public static bool DoesServiceExist(string serviceName) => ServiceExists(serviceName);

        /// <summary>
        /// The directory sites of this machine's forest (GUID and name) that a VDA can be placed in.
        /// </summary>
        public static IDictionary<Guid, string> LookupActiveDirectorySites(Guid siteGuid)
        {
            var sites = new Dictionary<Guid, string>();
            foreach (ActiveDirectorySite site in Forest.GetCurrentForest().Sites)
            {
                using (var entry = site.GetDirectoryEntry())
                {
                    sites[entry.Guid] = site.Name;
                }
            }

            return sites;
        }
    }
}
