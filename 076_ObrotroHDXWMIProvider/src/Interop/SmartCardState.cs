namespace Obrotro.HDX.WMI.Provider.Interop
{
    /// <summary>
    /// The state bits of a smart-card reader as the smart-card instrumentation records them.
    /// </summary>
    [System.Flags]
    public enum SmartCardState : uint
    {
    }
}
