using System;
using System.Security.Principal;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>A source of the site's controllers, and of this computer's SID.</summary>
    public interface IADSupportProvider : IDisposable
    {
        IFarm Farm { get; }

        void FindFarmByGuid(string farmGuid);

        SecurityIdentifier FindThisComputerSid();
    }
}
