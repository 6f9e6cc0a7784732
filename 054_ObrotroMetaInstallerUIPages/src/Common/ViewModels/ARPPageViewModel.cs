namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System;
    using Obrotro.MetaInstaller.UI.Common.Commands;
    using Obrotro.MetaInstaller.UI.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.Resources;

    /// <summary>
    /// The page that setup shows when it is started for an installed product (from Add/Remove Programs): add or
    /// remove components, change the settings (VDA setups only), or remove the product. The choice is the install mode
    /// that setup goes on in; none (null) when the page is closed.
    /// </summary>
    public class ARPPageViewModel : BaseViewModel
    {
        public ARPPageViewModel()
        {
            AddComponentsCommand = new SimpleParameterCommand(o => Choose(InstallMode.AddComponents));
            ReconfigureCommand = new SimpleParameterCommand(o => Choose(InstallMode.Reconfigure), o => VdaSetup);
            RemoveCommand = new SimpleParameterCommand(o => Choose(InstallMode.Remove));
            CancelCommand = new SimpleParameterCommand(o => Closed?.Invoke());
        }

        /// <summary>
        /// The VDA's setup, which also offers to change the settings of the installed product.
        /// </summary>
        public bool VdaSetup { get; set; }

        public InstallMode? Result { get; private set; }

        public string AddComponentsText => PageStrings.ARPPage_AddComponents;

        public string ReconfigureText => PageStrings.ARPPage_Reconfigure;

        public string RemoveText => PageStrings.ARPPage_Remove;

        public string CancelText => PageStrings.ARPPage_Cancel;

        public SimpleParameterCommand AddComponentsCommand { get; }

        public SimpleParameterCommand ReconfigureCommand { get; }

        public SimpleParameterCommand RemoveCommand { get; }

        public SimpleParameterCommand CancelCommand { get; }

        /// <summary>
        /// Raised when a choice is made or the page is canceled; the page's window closes.
        /// </summary>
        public event Action Closed;

        private void Choose(InstallMode mode)
        {
            Result = mode;
            Closed?.Invoke();
        }
    }
}
