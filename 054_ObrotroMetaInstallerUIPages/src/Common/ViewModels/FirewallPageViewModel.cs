namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;

    /// <summary>
    /// The firewall page: the ports that the chosen groups and options open, and whether setup opens them itself.
    /// Shown when any chosen group or option has ports.
    /// </summary>
    public class FirewallPageViewModel : BasePageViewModel
    {
        public FirewallPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = PageStrings.InstallPage_Header_Firewall;
            NavigationTitle = PageStrings.InstallPage_Header_Firewall;
            FirewallOptions = new ReadOnlyObservableCollection<IFirewallOptionViewModel>(BaseDataModel.FirewallOptions);
        }

        public ReadOnlyObservableCollection<IFirewallOptionViewModel> FirewallOptions { get; }

        /// <summary>
        /// True: setup opens the ports; false: the administrator does.
        /// </summary>
        public bool AutomaticFirewallConfig
        {
            get { return BaseDataModel.AutomaticFirewallConfig; }
            set { OnPropertyChanged(() => BaseDataModel.AutomaticFirewallConfig, value, () => AutomaticFirewallConfig); }
        }

        public override bool GetPageState()
        {
            return !InstallationEnvironment.UserPrefs.InstallationResuming && FirewallOptions.Any(option => option.IsSelected);
        }
    }
}
