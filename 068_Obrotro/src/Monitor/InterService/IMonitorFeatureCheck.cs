namespace Obrotro.Monitor.InterService
{
    using System;

    /// <summary>
    /// Feature checks for a site. Every member takes the site's feature-check wrapper as input, so
    /// the answers describe that site rather than a fixed one; FeatureEnabled also takes a customer
    /// id.
    /// </summary>
    public interface IMonitorFeatureCheck
    {
        /// <summary>
        /// This method is used to get the Id of Calling Site.
        /// </summary>
        Guid GetSiteId(IVirtualSiteFeatureCheck mtFeatureCheck);

        /// <summary>
        /// This method is used to get the name of Site passed in Input parameter.
        /// </summary>
        string GetSiteName(IVirtualSiteFeatureCheck mtFeatureCheck);

        /// <summary>
        /// This method is used to get the version of the site passed as Input.
        /// </summary>
        string GetSiteVersion(IVirtualSiteFeatureCheck mtFeatureCheck);

        /// <summary>
        /// This method is used to determine whether the feature passed in Input parameter is enabled.
        /// </summary>
        bool FeatureEnabled(string featureName, IVirtualSiteFeatureCheck mtFeatureCheck, string customerId = null);
    }
}
