using System;
using System.ServiceModel;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Details of the WCF call being served: its headers, the caller's SID and address.</summary>
    public static class WcfHelper
    {
        /// <summary>Namespace of the headers that the PowerShell SDK adds to its calls (ClientIP, BearerToken).</summary>
        private const string PoshSdkNamespace = "http://obrotro.poshsdk.namespace/";

        public static string ReadBearerTokenHeader(IFmaLog log)
        {
            return ReadHeader("BearerToken", PoshSdkNamespace, null, log);
        }

        /// <summary>The string header <paramref name="name"/> of the current call, or <paramref name="defaultValue"/>.</summary>
        public static string ReadHeader(string name, string headerNamespace, string defaultValue, IFmaLog log)
        {
            OperationContext context = OperationContext.Current;
            int index = context == null ? -1 : context.IncomingMessageHeaders.FindHeader(name, headerNamespace);
            if (index < 0)
            {
                log.TraceMsg("WcfHelper.ReadHeader: no header {0}", name);
                return defaultValue;
            }

            return context.IncomingMessageHeaders.GetHeader<string>(index);
        }

        /// <summary>The caller's SID, or null with the reason in <paramref name="exception"/>.</summary>
        public static string GetCallerSidWithException(out Exception exception)
        {
            exception = null;
            try
            {
                var sid = new Obrotro.Fenvavel.FenvavelUtilities.WcfSupport().FindCallerSecurityIdentifier(OperationContext.Current);
                return sid == null ? null : sid.Value;
            }
            catch (Exception e)
            {
                exception = e;
                return null;
            }
        }

        public static string GetCallerIPAddress()
        {
            return new Obrotro.Fenvavel.FenvavelUtilities.WcfSupport().FindClientIPAddress(OperationContext.Current);
        }
    }
}
