namespace Obrotro.MetaInstaller.UI.Common.Controls
{
    /// <summary>
    /// How a "more information" pop-up behaves.
    /// </summary>
    public enum PopupStyle
    {
        Default,
        Clickable
    }
}
