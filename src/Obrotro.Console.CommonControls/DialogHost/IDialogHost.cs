namespace Obrotro.Console.CommonControls.DialogHost
{
    /// <summary>
    /// The window that a dialog is shown over (registered in the application's container).
    /// </summary>
    public interface IDialogHost
    {
    }
}
