namespace Obrotro.Console.CommonControls.DialogHost
{
    using System.Windows;

    /// <summary>
    /// The window that a dialog is shown over (registered in the application's container).
    /// </summary>
    public interface IDialogHost
    {
        Window Owner { get; }
    }
}
