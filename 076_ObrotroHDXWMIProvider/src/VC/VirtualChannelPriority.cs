namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// A virtual channel's priority: the number the ICA stack and policy use, or one of these markers.
    /// </summary>
    public enum VirtualChannelPriority
    {
        Default = -2,
        Invalid = -1,
    }
}
