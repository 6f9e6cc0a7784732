namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Whether a virtual channel is in use, as each channel reports it.
    /// </summary>
    public enum VirtualChannelActivity
    {
        Unknown,
        Enabled,
        Disabled,
        Active,
        Inactive,
        Not_Active,
        On,
        Off,
    }
}
