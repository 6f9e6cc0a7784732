namespace Obrotro.Console.CommonControls.Services
{
    using System.Collections.ObjectModel;
    using Obrotro.Console.CommonControls.DialogHost;

    /// <summary>
    /// Shows a message or a view model as a modal dialog over a host (registered in the application's container).
    /// </summary>
    public interface IMessageDialog
    {
        MessageDialogButton ShowOkCancelMessage(IDialogHost host, SimpleMessage message);

        int ShowMessage(IDialogHost host, MessageDialogIcon icon, string message, Collection<string> buttons, int defaultButton);

        void ShowMessage(IDialogHost host, object viewModel);

        void ShowError(IDialogHost host, string message);

        void ShowError(IDialogHost host, System.Exception exception);

        bool ShowQuestion(IDialogHost host, string question);

        bool ShowQuestion(IDialogHost host, SimpleMessage question);

        void ShowProgressWindow(IDialogHost host, System.Action work);

        bool Show(IDialogHost host, object viewModel);
    }
}
