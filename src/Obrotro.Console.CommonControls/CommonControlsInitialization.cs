namespace Obrotro.Console.CommonControls
{
    using System.Windows.Threading;
    using Unity;

    /// <summary>
    /// Sets up the console common controls for a WPF application: the dispatcher and title that their dialogs use, and
    /// the dialog service over the main window.
    /// </summary>
    public static class CommonControlsInitialization
    {
        public static Dispatcher Dispatcher { get; private set; }

        public static string ApplicationTitle { get; private set; }

        public static void Initialize(IUnityContainer container, Dispatcher dispatcher, string applicationTitle)
        {
            Dispatcher = dispatcher;
            ApplicationTitle = applicationTitle;
            container.RegisterInstance(dispatcher);
            container.RegisterType<DialogHost.IDialogHost, DialogHost.ApplicationDialogHost>();
            container.RegisterType<Services.IMessageDialog, Services.MessageDialog>();
        }
    }
}
