/*
 * Drives a wizard page that offers to send usage data through the telemetry service. On activation
 * it checks whether the service exists and is running, and it skips the page when the service is
 * missing or the base install did not succeed. The credentials command opens a dialog, keeps the
 * accepted user name and password in private fields, and sets Connected; Connected and
 * CollectInfoChecked together decide whether Next is enabled. On validation the page either
 * configures periodic uploads with the stored credentials or disables them. Each check and each
 * configuration step is recorded as an analytics event that is opened and then closed with a
 * status code.
 */
using System.Security;
using System.Windows.Input;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;
using MIA = Obrotro.MetaInstaller.Analytics;
using MICA = Obrotro.MetaInstaller.CoreUtilities;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class CeipPageViewModel : BasePageViewModel
    {
        // Events
        internal delegate void OnConnectedDelegate();
        /// <summary>
        /// Raised after the credentials dialog is accepted and the connected state is set. Handlers
        /// run synchronously inside CredentailsExecute.
        /// </summary>
        internal event OnConnectedDelegate OnConnected;

        internal delegate void OnPageActivateDelegate();
        /// <summary>
        /// Raised near the end of PageActivate, after the service checks and the button visibility
        /// changes, and before the base activation runs.
        /// </summary>
        internal event OnPageActivateDelegate OnPageActivate;

        private bool _collectInfoChecked;
        private bool _connected;
        /// <summary>
        /// Set once PageValidate has handled a checked box, so a repeated validation with the same
        /// credentials does not configure uploads again. It is cleared when new credentials are
        /// accepted or collection is disabled.
        /// </summary>
        private bool _alreadyEnabled;
        /// <summary>
        /// Credentials captured from the accepted dialog and passed on to
        /// TelemetryHelper.ConfigurePeriodicUploads. They stay null until a dialog is accepted.
        /// </summary>
        private SecureString _password;
        private string _userName;
        private bool _serviceStopped;
        private bool _serviceInstalled;

        /// <summary>
        /// True when the service was found missing or not running. PageValidate then leaves the
        /// upload settings untouched.
        /// </summary>
        public bool ServiceStopped
        {
            get { return _serviceStopped; }
            set
            {
                OnPropertyChanged(ref _serviceStopped, value, () => ServiceStopped);
            }
        }

        public bool ServiceInstalled
        {
            get
            {
                return _serviceInstalled;
            }
            set
            {
                OnPropertyChanged(ref _serviceInstalled, value, () => ServiceInstalled);
            }
        }

        public bool CollectInfoChecked
        {
            get { return _collectInfoChecked; }
            set
            {
                OnPropertyChanged(ref _collectInfoChecked, value, () => CollectInfoChecked);
            }
        }

        public bool Connected
        {
            get { return _connected; }
            set
            {
                OnPropertyChanged(ref _connected, value, () => Connected);
            }
        }

        public ICommand CredentialsCommand { get; private set; }
        public ICommand LearnMoreCommand { get; private set; }

        public CeipPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = PageStrings.CEIPPage_PageTitle;
            NavigationTitle = PageStrings.CEIPPage_NavigationTitle;

            // The box starts checked and the page starts not connected, yet Next is enabled here.
            // The rule in CollectInfoCheckedChanged is only applied once the handler registered
            // below fires or PageActivate recomputes it.
            CollectInfoChecked = true;
            NextButtonEnabled = true;
            Connected = false;
            ServiceStopped = false;
            ServiceInstalled = false;

            CredentialsCommand = new SimpleParameterCommand(CredentailsExecute, o => true);

            LearnMoreCommand = new SimpleParameterCommand(LearnMoreExecute, o => true);

            // Enabled mirrors the data model's CeipConfigure value. It is read now and read again
            // whenever that property changes.
            Enabled = BaseDataModel.CeipConfigure;

            RegisterOnPropertyChangedHandler(() => BaseDataModel.CeipConfigure, () =>
            {
                Enabled = BaseDataModel.CeipConfigure;
            });

            RegisterOnPropertyChangedHandler(() => CollectInfoChecked, CollectInfoCheckedChanged);
        }

        /// <summary>
        /// Next is allowed once credentials are accepted, or when the user opts out, because opting
        /// out needs no account. Example: not connected with the box checked gives false;
        /// unchecking the box gives true.
        /// </summary>
        public void CollectInfoCheckedChanged()
        {
            NextButtonEnabled = Connected || !CollectInfoChecked;
        }

        private void LearnMoreExecute(object obj)
        {
            Obrotro.MetaInstaller.CoreUtilities.OpenUrl(PageStrings.CEIPPage_LearnMore_Url);
        }

        /// <summary>
        /// Shows the credentials dialog modally. Acceptance stores the credentials and clears
        /// _alreadyEnabled, so the next validation configures uploads with the new account.
        /// Declining disables Next and marks the page not connected, even if an earlier attempt had
        /// connected.
        /// </summary>
        private void CredentailsExecute(object obj)
        {
            IDialogHost host = InstallationEnvironment.Container.Resolve<IDialogHost>();
            IMessageDialog msgDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
            var credentialsDialog = new CredentialsViewModel(InstallationEnvironment.Container, PageStrings.Credentials_Title);
            if (msgDialog.Show(host, credentialsDialog))
            {
                _password = credentialsDialog.Password;
                _userName = credentialsDialog.UserName;

                NextButtonEnabled = true;
                Connected = true;
                // Connected is set before this line, so if this changes the box, the handler
                // computes Next as enabled.
                CollectInfoChecked = true;
                _alreadyEnabled = false;

                if (OnConnected != null)
                {
                    OnConnected();
                }
            }
            else
            {
                NextButtonEnabled = false;
                Connected = false;
            }
        }

        public override Result PageActivate(WizardOperation action)
        {
            // The event opened here is closed on each branch below, with a code that describes the
            // service state found.
            var ev = MIA.Session.Controller.NewPkgEvent("UIPactST", "check-srvc", ShortName);

            Log.TraceMsg("\tui\t PageActivate: {0}={1} collectInfoChecked={2} SvcInstalled={4} SvcStopped={3}", ShortName, action, _collectInfoChecked, ServiceStopped, InstallationEnvironment.Manager.GetComponent(typeof(TelemetryServiceComponent)).AVersionIsInstalled);

            // Nothing in this class sets ServiceInstalled back to false after the constructor, so
            // once the service is found it stays marked installed on later activations.
            if (MICA.DoesServiceExist(TelemetryServiceComponent.ServiceName))
            {
                ServiceInstalled = true;
                ServiceStopped = !MICA.IsServiceRunning(TelemetryServiceComponent.ServiceName, 1);
            }

            if (!ServiceInstalled)
            {
                MIA.Session.Controller.ClosePkgEvent(ev, 1060, "not exists service:TelemetryService");
                ServiceStopped = true;
                Log.TraceMsg("Not setting up Call Home, Telemetry Service is not installed");
                // A missing service makes the page skip itself after the event is closed with the
                // not-exists code.
                JumpToNextPage();
            }
            else
            {
                // Only a successful, reboot-needed or partially successful install goes on to the
                // running check. Any other result closes the event and skips the page.
                switch (BaseDataModel.Result)
                {
                    case InstallResult.Success:
                    case InstallResult.SuccessRebootNeeded:
                    case InstallResult.PartialSuccess:
                        {
                            // service doesn't properly recognize it has been installed until the page is activated
                            // so have to refresh check
                            if (!MICA.IsServiceRunning(TelemetryServiceComponent.ServiceName, 1))
                            {
                                ServiceStopped = true;
                                NextButtonEnabled = true;
                                MIA.Session.Controller.ClosePkgEvent(ev, 1062, "not active service:TelemetryService");
                            }
                            else
                            {
                                ServiceStopped = false;
                                // Same rule as CollectInfoCheckedChanged, applied again because
                                // Connected may have changed since the last activation.
                                NextButtonEnabled = Connected || !CollectInfoChecked;
                                MIA.Session.Controller.ClosePkgEvent(ev, 0, "active service:TelemetryService" + (Connected ? "-connected" : "-disconnected"), Connected);
                            }

                            break;
                        }
                    default:
                        {
                            MIA.Session.Controller.ClosePkgEvent(ev, 10, "failed base install, skipping check:TelemetryService");
                            ev = null;
                            Log.TraceMsg("Could not setup Call Home, Install result was {0}", BaseDataModel.Result.ToString());
                            JumpToNextPage();
                            break;
                        }
                }
            }

            // Back and Cancel are hidden on every activation, including one that is about to skip
            // the page.
            CancelVisible = false;
            BackVisible = false;

            if (OnPageActivate != null)
            {
                OnPageActivate();
            }

            return base.PageActivate(action);
        }

        /// <summary>
        /// Acts only when the page is not skipping itself and the service exists. The analytics
        /// event is opened only for Next or Finish; for any other action ev stays null when it is
        /// closed. If the service is stopped, validation returns without touching the settings.
        /// </summary>
        public override Result PageValidate(WizardOperation action)
        {
            Log.TraceMsg("\tui\t PageValidate: {0}={1} collectInfo={2} Svc:Installed={3}, Stopped={4}, JumpNext={5}",
                ShortName, action, _collectInfoChecked, ServiceInstalled, ServiceStopped, JumpingToNextPage);

            if (!JumpingToNextPage && ServiceInstalled)
            {
                MIA.PkgEvent ev = null;

                if (action == WizardOperation.Next || action == WizardOperation.Finish)
                {
                    ev = MIA.Session.Controller.NewPkgEvent("UIPcfgST", "confg-srvc", ShortName);
                }

                if (ServiceStopped)
                {
                    MIA.Session.Controller.ClosePkgEvent(ev, 1062, "not active service:TelemetryService");
                    ev = null;
                    return base.PageValidate(action);
                }

                try
                {
                    IDialogHost host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                    IMessageDialog msgDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();

                    if (_collectInfoChecked)
                    {
                        // Uploads are configured only with accepted credentials that have not yet
                        // been applied. The event is closed as enabled and _alreadyEnabled is set
                        // either way.
                        if (Connected && !_alreadyEnabled)
                        {
                            msgDialog.ShowProgressWindow(host, () =>
                                                                   {
                                                                       TelemetryHelper.ConfigurePeriodicUploads(_userName,_password);
                                                                   });
                        }
                        _alreadyEnabled = true;
                        MIA.Session.Controller.ClosePkgEvent(ev, 0, "enabled service:TelemetryService");
                    }
                    else
                    {
                        // Disabling runs on every validation with the box unchecked. It clears
                        // _alreadyEnabled, so re-checking the box later configures uploads again.
                        msgDialog.ShowProgressWindow(host, TelemetryHelper.DisablePeriodicUploads);
                        _alreadyEnabled = false;
                        MIA.Session.Controller.ClosePkgEvent(ev, 5, "disabled service:TelemetryService", true);
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors do not block navigation. After logging, recording and showing the
                    // error, control falls through to the base validation.
                    Log.TraceErr("Could not setup Call Home, exception {0}", ex);
                    MIA.Session.Controller.ClosePkgEvent(ev, ex.GetHashCode(), "exception service:TelemetryService; " + ex.Message);

                    IDialogHost host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                    InstallationEnvironment.Container.Resolve<IMessageDialog>().ShowError(host, ex);
                }
            }

            return base.PageValidate(action);
        }
    }
}
