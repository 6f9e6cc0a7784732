namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    using System.Globalization;
    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;

    /// <summary>
    /// The port on which the VDA reaches its controllers (VdaDataModel.WcfPort, the /PORTNUMBER of the command line):
    /// a number from 0 to 65535; Next stays off for anything else. Shown on an install that is not an upgrade.
    /// </summary>
    public class PortPageViewModel : VdaPageViewModel
    {
        private string port;

        public PortPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = PageStrings.PortPage_PageTitle;
            NavigationTitle = PageStrings.PortPage_PageTitle;
            port = (dataModel.WcfPort ?? 80).ToString(CultureInfo.InvariantCulture);
        }

        public string Port
        {
            get { return port; }
            set
            {
                OnPropertyChanged(ref port, value, () => Port);
                int number;
                NextButtonEnabled = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number <= 65535;
                if (NextButtonEnabled)
                {
                    VdaDataModel.WcfPort = number;
                }
            }
        }

        public override bool GetPageState()
        {
            return InstallationEnvironment.InstallationMode == InstallMode.Install && !Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming;
        }
    }
}
