namespace Obrotro.Fma.Sdk.CommonEnvTests.Utilities
{
    using System.Net;
    using System.Net.NetworkInformation;
    using Obrotro.EnvTest.Interfaces;
    using Obrotro.EnvTest.Interfaces.Core;

    /// <summary>Helpers of the environment tests.</summary>
    public static class Utils
    {
        public static EnvTestComponentResult CreateComponentResult(EnvTestComponentStatus status)
        {
            return new EnvTestComponentResult { TestComponentStatus = status };
        }

        /// <summary>This machine's fully qualified name: its host name, with its domain when it has one.</summary>
        public static string GetFQDN()
        {
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var host = Dns.GetHostName();
            return string.IsNullOrEmpty(domain) || host.EndsWith("." + domain) ? host : host + "." + domain;
        }
    }
}
