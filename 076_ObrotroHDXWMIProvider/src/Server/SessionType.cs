namespace Obrotro.Common
{
    /// <summary>
    /// The kind of ICA stack the sessions run on: xa (multi-session, WinStation API), xd (single-session, PICA).
    /// </summary>
    public enum SessionType
    {
        xa,
        xd,
    }
}
