/*
 * View tied by the DataTemplated attribute to ServerFinishedPageViewModel; its constructor only
 * loads the XAML.
 */
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

using Resources = Obrotro.MetaInstaller.UI.Resources;
namespace Obrotro.MetaInstaller.UI.Pages.Server.Views
{
    [DataTemplated(typeof(ServerFinishedPageViewModel))]
    public partial class ServerFinishedPageView
    {
        public ServerFinishedPageView()
        {
            InitializeComponent();
        }
    }
}
