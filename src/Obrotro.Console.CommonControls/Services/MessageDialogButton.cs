namespace Obrotro.Console.CommonControls.Services
{
    /// <summary>
    /// The button that closed a message dialog.
    /// </summary>
    public enum MessageDialogButton
    {
        OK,
        Cancel
    }
}
