/*
 * Starts the installer's WPF UI. OnStartup builds and initializes the wizard view model from the
 * MetaInstallerApplication passed in, and only when the model has pages does it merge the page and
 * base resource dictionaries, register the auto data templates and show the main window. With no
 * pages it shuts down instead. The window is exposed through the static MetaInstallerWindow, and
 * OnExit disposes the view model created at startup.
 */
using System.Windows;

namespace Obrotro.MetaInstaller
{
    using Obrotro.MetaInstaller.Properties;
    using Obrotro.MetaInstaller.WizardFramework;

    public class MetaInstallerWpfApplication : System.Windows.Application
    {
        private readonly MetaInstallerApplication mainApp;
        private MainWindowViewModel viewModel;

        public MetaInstallerWpfApplication(MetaInstallerApplication theApp)
        {
            mainApp = theApp;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            this.viewModel = this.mainApp.CreateWizardViewModel();
            this.viewModel.Initialize();
            
            if (this.viewModel.Pages.Count > 0)
            {
                var dictionaryLocation = new System.Uri("UI;component/Resources/PageDictionary.xaml", System.UriKind.Relative);
                
                //
                // PLEASE DO NOT REMOVE THE BASE RESOURCE DICTIONARY.
                // THIS DEFINES MANY OF THE STYLING AND FORMATTING FOR THE STANDARD WPF CONTROLS.
                //
                
                var baseResourceDictionaryLocation = new System.Uri("CommonControls;Component/ResourceDictionary/BaseResourceDictionary.xaml", System.UriKind.Relative);
                this.Resources.MergedDictionaries.Add(Application.LoadComponent(dictionaryLocation) as ResourceDictionary);
                // The base dictionary is merged after the page dictionary, so for a key defined in
                // both, the base dictionary's resource wins.
                this.Resources.MergedDictionaries.Add(Application.LoadComponent(baseResourceDictionaryLocation) as ResourceDictionary);
                // The [DataTemplated] views of the pages' assembly (the dialogs among them) become their view models' templates.
                Obrotro.Console.CommonControls.AutoDataTemplateResourceDictionary.LoadAutoDataTemplates(System.Reflection.Assembly.Load("UI"));
                MetaInstallerWindow = new MainWindow { DataContext = this.viewModel, Title = MetaInstallerApplication.ApplicationNameWithVersion };
                
                // The splash screen is hidden and the autorun lock file deleted only once the
                // window has loaded, not when it is created.
                MetaInstallerWindow.Loaded += (o, eventArgs) =>
                    {
                        MetaInstallerApplication.HideSplashScreen();
                        MetaInstallerApplication.DeleteAutoRunLockFile();
                    };

                MetaInstallerWindow.IsVisibleChanged += (sender, args) =>
                {
                    // This hides the splash screen again each time the window turns visible, not
                    // only on the first load.
                    if ((bool) args.NewValue)
                    {
                        MetaInstallerApplication.HideSplashScreen();
                    }
                };

                MetaInstallerWindow.Show();
            }
            else
            {
                // With no pages there is no window to show; base.OnStartup still runs below.
                this.Shutdown();
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.viewModel.Dispose();
            base.OnExit(e);
        }

        public static Window MetaInstallerWindow { get; private set; }
        public static Window AutoRunWindow { get; set; }
    }
}
