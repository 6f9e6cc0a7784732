namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// The kind of a probe rule (ProbeRule.ProbeType): an application probe or a desktop probe.
    /// </summary>
    public enum ProbeType
    {
        ApplicationProbeType,
        DesktopProbe,
    }
}
