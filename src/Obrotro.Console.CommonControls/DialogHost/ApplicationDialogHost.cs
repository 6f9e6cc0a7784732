namespace Obrotro.Console.CommonControls.DialogHost
{
    using System.Windows;

    /// <summary>
    /// Dialogs are shown over the application's main window.
    /// </summary>
    public class ApplicationDialogHost : IDialogHost
    {
        public Window Owner => Application.Current?.MainWindow;
    }
}
