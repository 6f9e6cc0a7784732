using System;
using System.Security.Principal;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>The provider over a list of DDCs (from the registry, the saved list or the INI file): no directory.</summary>
    public class VdaRegistryBasedProvider : IADSupportProvider
    {
        private readonly VdaRegistryBasedFarm farm = new VdaRegistryBasedFarm();

        public IFarm Farm
        {
            get { return farm; }
        }

        public void FindFarmByGuid(string farmGuid)
        {
            throw new NotSupportedException("A list of DDCs has no farm in the directory");
        }

        public SecurityIdentifier FindThisComputerSid()
        {
            throw new NotSupportedException("A list of DDCs has no directory to look the computer up in");
        }

        public void Dispose()
        {
        }
    }
}
