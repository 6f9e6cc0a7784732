namespace Obrotro.Cam.ImageAnalysis.DataLoaders
{
    /// <summary>
    /// Identifies the well-known products of WellKnownProductData.xml.
    /// </summary>
    internal enum WellKnownProductId
    {
        AppV,
        WebInterface,
        XenApp,
        RalveVanBroker,
        RalveVanMcs,
        RalveVanVda
    }
}
