namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies whether the desktops delivered by your delivery group are private or shared.
    /// </summary>
    public enum DesktopKind
    {
        /// <summary>
        /// Private desktops
        /// </summary>
        Private,

        /// <summary>
        /// Shared desktops
        /// </summary>
        Shared,
        RemotePC,
    }
}
