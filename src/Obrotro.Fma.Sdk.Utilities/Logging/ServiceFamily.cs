using System.Globalization;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>A kind of peer service: its type, interface and range of major versions.</summary>
    public class ServiceFamily
    {
        public ServiceFamily(string serviceTypeName, string interfaceType, int minMajorVersion, int maxMajorVersion)
        {
            ServiceTypeName = serviceTypeName;
            InterfaceType = interfaceType;
            MinVersion = minMajorVersion;
            MaxVersion = maxMajorVersion;
        }

        public string ServiceTypeName { get; private set; }

        public string InterfaceType { get; private set; }

        public int MinVersion { get; private set; }

        public int MaxVersion { get; private set; }

        /// <summary>The family as a trace text.</summary>
        public string Trace()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1} v{2}-{3}", ServiceTypeName, InterfaceType, MinVersion, MaxVersion);
        }
    }
}
