namespace Obrotro.MetaInstaller.UI
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using Obrotro.MetaInstaller.UI.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.Controls;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.WizardFramework;

    /// <summary>
    /// The wizard's state that its pages share: the product's component groups and the prerequisites they need, the
    /// options, the controller addresses and the install folder, kept in the engine's UserPreferences where the
    /// engine reads them.
    /// </summary>
    public class BaseDataModel : BaseViewModel
    {
        private bool canceled;

        private readonly ObservableCollection<ComponentViewModel> prerequisites = new ObservableCollection<ComponentViewModel>();

        public BaseDataModel()
        {
            Prerequisites = new ReadOnlyObservableCollection<ComponentViewModel>(prerequisites);
            ControllerAddresses.CollectionChanged += UpdateControllerString;
        }

        public static UserPreferences UserPrefs => InstallationEnvironment.UserPrefs;

        public ObservableCollection<ComponentGroupViewModel> ComponentGroups { get; } = new ObservableCollection<ComponentGroupViewModel>();

        public ReadOnlyObservableCollection<ComponentViewModel> Prerequisites { get; }

        /// <summary>
        /// The rows of the post-install tasks, for a product that shows them; null (none) here.
        /// </summary>
        public ReadOnlyObservableCollection<ComponentGroupViewModel> ReadOnlyPostInstallTasks { get; set; }

        public ObservableCollection<OptionViewModel> ConfigOptions { get; } = new ObservableCollection<OptionViewModel>();

        public ObservableCollection<OptionViewModel> OptionalComponents { get; } = new ObservableCollection<OptionViewModel>();

        public ObservableCollection<IFirewallOptionViewModel> FirewallOptions { get; } = new ObservableCollection<IFirewallOptionViewModel>();

        public ObservableCollection<AddressViewModel> ControllerAddresses { get; } = new ObservableCollection<AddressViewModel>();

        /// <summary>
        /// Whether setup opens the firewall ports itself (UserPrefs.ChangeFirewall, the /ENABLE_HDX_PORTS of the command
        /// line, which the components' configuration reads).
        /// </summary>
        public bool AutomaticFirewallConfig
        {
            get { return UserPrefs.ChangeFirewall; }
            set { UserPrefs.ChangeFirewall = value; }
        }

        public bool CeipConfigure { get; set; }

        public InstallResult Result { get; set; }

        public bool Canceled
        {
            get { return canceled; }
            set { OnPropertyChanged(ref canceled, value, () => Canceled); }
        }

        public string InstallPath
        {
            get { return UserPrefs.InstallDirectory; }
            set { OnPropertyChanged(() => UserPrefs.InstallDirectory, value, () => InstallPath); }
        }

        public ComponentGroupViewModel GetComponentViewModel<T>() where T : IInstallableComponentGroup
        {
            return ComponentGroups.FirstOrDefault(group => group.ComponentGroup is T);
        }

        /// <summary>
        /// The prerequisites of the selected groups' components that are not installed yet, one row each.
        /// </summary>
        public void UpdatePrerequisiteList()
        {
            prerequisites.Clear();
            var needed = ComponentGroups.Where(group => group.IsSelected)
                .SelectMany(group => group.Components)
                .SelectMany(component => component.AllDependencies)
                .Where(dependency => dependency.IsPrerequisite && !dependency.AlreadyInstalled)
                .Distinct();
            foreach (var prerequisite in needed)
            {
                prerequisites.Add(new ComponentViewModel(prerequisite));
            }
        }

        /// <summary>
        /// Writes the controller addresses, space-separated, to UserPrefs.ControllerNames (the form the engine and
        /// the data models read); run whenever the list changes, and after an address is edited.
        /// </summary>
        public void UpdateControllerString(object sender = null, System.EventArgs e = null)
        {
            UserPrefs.ControllerNames = string.Join(" ", ControllerAddresses.Select(address => address.Address).Where(address => !string.IsNullOrEmpty(address)));
        }
    }
}
