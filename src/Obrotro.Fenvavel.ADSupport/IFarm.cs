using System.Collections.Generic;
using System.ServiceModel;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>The controllers of a site, and the authorization of their calls.</summary>
    public interface IFarm
    {
        IList<FarmController> FindControllers();

        ServiceAuthorizationManager ServerAuthorisationManager(UnauthorizedUserHandler unauthorizedUserHandler);
    }
}
