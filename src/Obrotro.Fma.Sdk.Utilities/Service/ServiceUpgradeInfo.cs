using System.Collections.Generic;

namespace Obrotro.Fma.Sdk.Utilities.Service
{
    /// <summary>How an older installation of a service is upgraded (handed to ConfigFileManager.Load).</summary>
    public class ServiceUpgradeInfo
    {
        /// <summary>The executables that implemented the service before.</summary>
        public List<string> PreviousExeNames { get; set; }
    }
}
