namespace Obrotro.Console.CommonControls.Services
{
    /// <summary>
    /// The icon of a message dialog.
    /// </summary>
    public enum MessageDialogIcon
    {
        None,
        Warning
    }
}
