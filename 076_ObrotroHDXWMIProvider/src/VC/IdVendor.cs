namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// PCI vendor ids of the graphics adapters the provider names.
    /// </summary>
    internal enum IdVendor
    {
        VenIdNvidia = 0x10DE,
        VenIdAmd = 0x1002,
        VenIdIntel = 0x8086,
    }
}
