/*
 * View tied by the DataTemplated attribute to ServerPreUpgradeSiteTestsPageViewModel; its
 * constructor only loads the XAML, and the page's behavior comes from bindings and the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.Server;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Server.Views
{
    [DataTemplated(typeof(ServerPreUpgradeSiteTestsPageViewModel))]
    public partial class ServerPreUpgradeSiteTestsPageView
    {
        public ServerPreUpgradeSiteTestsPageView()
        {
            InitializeComponent();
        }
    }
}
