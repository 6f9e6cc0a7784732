namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Net;

    using Obrotro.Console.Common;
    using Obrotro.MetaInstaller.SRComponents.ComponentGroups;
    using Obrotro.MetaInstaller.UI.Common.Commands;
    using Obrotro.MetaInstaller.UI.Controls;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;

    using CC = Obrotro.Console.Common;
    using Net = System.Net;

    /// <summary>
    /// SRAgentConfigPageViewModel
    /// </summary>
    public class SRAgentConfigPageViewModel : BasePageViewModel
    {
        #region Fields

        /// <summary>The SR agent.</summary>
        private readonly ComponentGroupViewModel srAgent;

        /// <summary>SR protocol type.</summary>
        private SRProtocolOption _protocolType;

        /// <summary>The port for communication with SR server when HTTPS is enabled</summary>
        private string _httpsPort;

        /// <summary>The port for communication with SR server when HTTPS is disabled.</summary>
        private string _httpPort;

        /// <summary>SR protocol combo options.</summary>
        private ObservableCollection<SRProtocolOption> _srProtocolComboOptions =
        new ObservableCollection<SRProtocolOption>(new ObservableCollection<SRProtocolOption>()
        {
            new SRProtocolOption(
                                PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTPS,
                                SRAgentProtocolType.Https),
            new SRProtocolOption(
                                PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTP,
                                SRAgentProtocolType.Http)
        });

        /// <summary>object to restrict TestSRServerAddress</summary>
        private readonly object _testSRServerAddresslock = new object();

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of SRAgentConfigPageViewModel class
        /// </summary>
        /// <param name="mainWindowViewModel">
        /// Wizard main window view model - required by BasePageViewModel
        /// </param>
        /// <param name="dataModel">
        /// SR configuration data model
        /// </param>
        public SRAgentConfigPageViewModel(
            MainWindowViewModel mainWindowViewModel,
            SRDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            this.PageTitle = PageStrings.SRAgentConfigPage_PageTitle;
            this.NavigationTitle = PageStrings.SRAgentConfigPage_NavigationTitle;

            try
            {
                this.CurrentSRServerAddress = new AddressViewModel();
                this.CurrentSRAgentPort = new AddressViewModel();

                // Anything other than the exact HTTPS string, including null, picks the HTTP
                // option at index 1.
                int index = this.SRDataModel.SRProtocolForAgent ==
                           PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTPS
                               ? 0
                               : 1;
                // Setting ProtocolType also writes the protocol string back to the data model.
                this.ProtocolType = this._srProtocolComboOptions[index];

                // The port is seeded from the data model after the protocol is chosen and before
                // any handler is attached, so the protocol handler does not replace it here.
                this.CurrentSRAgentPort.Address = this.SRDataModel.SRPortForAgent;
                this.CurrentSRServerAddress.Address = this.SRDataModel.SRServerNameForAgent;

                // Default ports per protocol; they are used only when the protocol is changed
                // later.
                this.HttpsPort = PageStrings.SRAgentConfigPage_Add_Port_HTTPS;
                this.HttpPort = PageStrings.SRAgentConfigPage_Add_Port_HTTP;

                this.CurrentSRServerAddress.PropertyChanged += this.AddressViewModelPropertyChanged;
                this.CurrentSRAgentPort.PropertyChanged += this.AddressViewModelPropertyChanged;
                // Each protocol change after construction overwrites the port field with that
                // protocol's default.
                this.RegisterOnPropertyChangedHandler(() => this.ProtocolType, () => { this.SRProtocolOptionPropertyChanged(); });

                this.TestCommand = new SimpleParameterCommand(this.TestAddressExecute, this.TestAddressCanExecute);
                this.NextButtonEnabled = false;

                // Single throws if the agent group is missing or appears twice; the handler
                // registration below is then skipped.
                this.srAgent = this.BaseDataModel.ComponentGroups.Single(
                    x => x.ComponentGroup is SRAgentComponentGroup);
                this.RegisterOnPropertyChangedHandler(() => this.SRAgent.IsSelected, () => { this.Enabled = this.GetPageState(); });
            }
            catch (Exception)
            {
                // Any failure in the try is logged with this message, whatever its cause.
                Log.TraceErr("SRAgentConfigPageViewModel: SRAgent component group not found.");
            }

            this.Enabled = this.GetPageState();
        }

        #endregion Constructors and Destructors

        #region Public Properties

        /// <summary>
        /// Gets or sets SRAgent.
        /// </summary>
        public ComponentGroupViewModel SRAgent
        {
            get
            {
                return this.srAgent;
            }
        }

        /// <summary>
        /// Gets SRDataModel.
        /// </summary>
        private SRDataModel SRDataModel
        {
            get
            {
                return this.DataModel as SRDataModel;
            }
        }

        /// <summary>
        /// Gets or sets CurrentSRServerAddress.
        /// </summary>
        public AddressViewModel CurrentSRServerAddress { get; private set; }

        /// <summary>
        /// Gets or sets CurrentSRAgentPort.
        /// </summary>
        public AddressViewModel CurrentSRAgentPort { get; private set; }

        /// <summary>
        /// Gets or sets Protocols.
        /// </summary>
        public ObservableCollection<SRProtocolOption> ComboOptions
        {
            get
            {
                return this._srProtocolComboOptions;
            }
        }

        /// <summary>
        /// Gets or sets ProtocolType.
        /// </summary>
        public SRProtocolOption ProtocolType
        {
            get
            {
                return this._protocolType;
            }

            set
            {
                // A null choice, such as a cleared combo box, falls back to HTTPS, the first
                // option.
                if (value == null)
                {
                    value = this._srProtocolComboOptions[0];
                }
                
                // The data model is updated before the property change is raised, so handlers see
                // the new protocol string.
                this.SRDataModel.SRProtocolForAgent = (value.TypeOfProtocol ==
                                                        SRAgentProtocolType.Https)
                    ? (PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTPS)
                    : (PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTP);
                        
                this.OnPropertyChanged(ref this._protocolType, value, () => this.ProtocolType);
            }
        }

        /// <summary>
        /// Gets or sets HttpsPort.
        /// </summary>
        public string HttpsPort
        {
            get
            {
                return this._httpsPort;
            }

            set
            {
                this.OnPropertyChanged(ref this._httpsPort, value, () => this.HttpsPort);
            }
        }

        /// <summary>
        /// Gets or sets HttpPort.
        /// </summary>
        public string HttpPort
        {
            get
            {
                return this._httpPort;
            }

            set
            {
                this.OnPropertyChanged(ref this._httpPort, value, () => this.HttpPort);
            }
        }

        /// <summary>
        /// Gets or sets SRServerNameForAgent.
        /// </summary>
        public string SRServerNameForAgent
        {
            get
            {
                return this.SRDataModel.SRServerNameForAgent;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRServerNameForAgent,
                    value,
                    () => this.SRServerNameForAgent);
            }
        }

        /// <summary>
        /// Gets or sets SRProtocolForAgent.
        /// </summary>
        public string SRProtocolForAgent
        {
            get
            {
                return this.SRDataModel.SRProtocolForAgent;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRProtocolForAgent,
                    value,
                    () => this.SRProtocolForAgent);
            }
        }

        /// <summary>
        /// Gets or sets SRPortForAgent.
        /// </summary>
        public string SRPortForAgent
        {
            get
            {
                return this.SRDataModel.SRPortForAgent;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRPortForAgent,
                    value,
                    () => this.SRPortForAgent);
            }
        }

        /// <summary>
        /// Gets or sets TestCommand.
        /// </summary>
        public SimpleParameterCommand TestCommand { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// API for address viewmodel property changed event handling
        /// </summary>
        /// <param name="sender">
        /// Sender of the event, which is the address viewmodel in this case
        /// </param>
        /// <param name="e">
        /// Property changed event arguments
        /// </param>
        private void AddressViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var address = sender as AddressViewModel;

            if (address == null)
            {
                return;
            }

            if (string.Equals(e.PropertyName, CC.ReflectionUtilities.GetPropertyName(() => address.Address)))
            {
                // Both fields go back to the data model whenever either address changes.
                this.SRServerNameForAgent = this.CurrentSRServerAddress.Address;
                this.SRPortForAgent = this.CurrentSRAgentPort.Address;
                // Next needs only a non-blank server and port; a successful connectivity test is
                // not required.
                this.NextButtonEnabled = ValidateNotEmpty(this.CurrentSRServerAddress.Address) && ValidateNotEmpty(this.CurrentSRAgentPort.Address);
            }
        }

        /// <summary>
        /// SRProtocolOptionPropertyChanged event handler should update the values of
        /// all the properties in UI related to SRProtocolOptionPropertyChanged
        /// </summary>
        private void SRProtocolOptionPropertyChanged()
        {
            this.SRProtocolForAgent = this.ProtocolType.TypeOfProtocol == SRAgentProtocolType.Https
                                       ? PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTPS
                                       : PageStrings.SRAgentConfigPage_Dropdown_Protocol_HTTP;
            // Writing Address raises this view model's change handler, which saves the new port to
            // the data model.
            this.CurrentSRAgentPort.Address = this.ProtocolType.TypeOfProtocol == SRAgentProtocolType.Https ? this.HttpsPort : this.HttpPort;
        }

        private bool TestAddressCanExecute(object item)
        {
            AddressViewModel addressVm = this.CurrentSRServerAddress;

            if (addressVm == null)
            {
                return false;
            }

            // The port is not checked here, so a blank port still builds a URL for the test.
            return !addressVm.Testing && ValidateNotEmpty(addressVm.Address);
        }

        private void TestAddressExecute(object item)
        {
            var addressViewModel = (AddressViewModel)item;
            this.TestAddress(addressViewModel, this.TestAddressExecuteComplete);
        }

        /// <summary>
        ///     Gets the test result view model.
        /// </summary>
        /// <param name="addressViewModel">
        ///     Address view model
        /// </param>
        /// <param name="completedHandler">
        ///     Event handler for testing completed
        /// </param>
        private void TestAddress(AddressViewModel addressViewModel, RunWorkerCompletedEventHandler completedHandler)
        {
            lock (this._testSRServerAddresslock)
            {
                // The result is cleared and the field marked busy before the worker starts, so a
                // second test cannot start.
                this.CurrentSRServerAddress.TestSuccess = null;
                this.CurrentSRServerAddress.TestOnAddSuccess = null;

                this.CurrentSRServerAddress.Testing = true;

                // With a null address no worker starts and Testing stays true.
                if (this.CurrentSRServerAddress.Address != null)
                {
                    using (var worker = new BackgroundWorker())
                    {
                        worker.DoWork += this.TestAddress;
                        worker.RunWorkerCompleted += completedHandler;
                        worker.RunWorkerAsync(addressViewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Test address
        /// </summary>
        /// <param name="sender">
        /// The sender
        /// </param>
        /// <param name="e">
        /// The eventArgs
        /// </param>
        private void TestAddress(object sender, DoWorkEventArgs e)
        {
            AddressViewModel addressVm = this.CurrentSRServerAddress;
            try
            {
                // The protocol string from the data model becomes the URL scheme as it is.
                addressVm.TestSuccess = TestSRServerConnectivity(addressVm.Address, this.SRProtocolForAgent, this.CurrentSRAgentPort.Address);
            }
            catch (Exception exception)
            {
                Log.TraceErr("Exception in test SR Server Address:" + exception.Message);
            }

            // A null result after an exception is reported as unreachable as well.
            if (addressVm.TestSuccess != true)
            {
                addressVm.ErrorMessage = Obrotro.MetaInstaller.Properties.Resources.TestSRServerErrorServerUnreachable;
            }
        }

        private static bool TestSRServerConnectivity(string address, string protocol, string port)
        {
            bool result = false;

            string uri = string.Format(
                CultureInfo. InvariantCulture,
                "{0}://{1}:{2}/SessionRecordingBroker/PolicyAdministration.rem?wsdl",
                protocol,
                address,
                port);

            Log.TraceMsg("Full uri in TestSRServerConnectivity: " + uri);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                // Besides fully valid certificates, this callback also accepts ones whose name
                // does not match the host.
                request.ServerCertificateValidationCallback = (obj, certificate, chain, errors) =>
                {
                    return errors == Net.Security.SslPolicyErrors.None
                           || errors
                           == Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch;
                };
                // 20000 ms means one test can block the worker for up to 20 seconds.
                request.Timeout = 20000;
                request.KeepAlive = false;
                request.GetResponse();
                result = true;
            }
            catch (WebException webException)
            {
                // this assumes that the remoteobject is up and is instead
                // complaining about the bad soap input which we don't expect
                if (webException.Response != null)
                {
                    // A 500 here still counts as reachable, since the test is <= 500; only codes
                    // above it fail.
                    var code = (int)((HttpWebResponse)webException.Response).StatusCode;
                    if (code <= 500)
                    {
                        // any status code up to 500 means the server answered
                        result = true;
                        Log.TraceMsg("Status code in WebException: " + code);
                    }
                    else
                    {
                        Log.TraceException(webException);
                    }
                }
            }
            catch (Exception exception)
            {
                // Failures with no HTTP response, such as DNS, timeout or refused connection, give
                // false.
                Log.TraceException(exception);
            }

            return result;
        }

        /// <summary>
        /// Test address after execution completed
        /// </summary>
        /// <param name="sender">
        /// Not used in this case
        /// </param>
        /// <param name="e">
        /// Not used in this case
        /// </param>
        private void TestAddressExecuteComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            this.CurrentSRServerAddress.Testing = false;
        }

        /// <summary>
        /// Validation - address not empty
        /// </summary>
        /// <param name="address">
        /// Address
        /// </param>
        /// <returns>
        /// True if the address is not empty, false otherwise
        /// </returns>
        public static bool ValidateNotEmpty(string address)
        {
            if (address == null)
            {
                return false;
            }

            address = address.Trim();
            return !string.IsNullOrEmpty(address);
        }

        /// <summary>
        /// Determines whether page is accessible or not
        /// </summary>
        /// <remarks>
        /// 1. In installation mode, page is accessible when SR Agent component is selected to be installed
        /// 2. In reconfiguration mode, it will always return false because this page doesn't show any
        /// configurations which can be modified later on.
        /// </remarks>
        public override bool GetPageState()
        {
            if (this.SRAgent != null)
            {
                // The page shows only in install mode with the agent selected and a status of
                // NotInstalled.
                return InstallationEnvironment.InstallationMode == InstallMode.Install
                       && this.SRAgent.IsSelected
                       && (this.SRAgent.ComponentGroup.InstallationStatus(false) ==
                            InstallState.NotInstalled);
            }

            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }

        /// <inheritdoc />
        public override Result PageActivate(WizardOperation action)
        {
            return base.PageActivate(action);
        }

        #endregion
    }
}
