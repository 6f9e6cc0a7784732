/*
 * Code-behind for the connector X.509 page view, registered as the data template for
 * ConnectorX509PageViewModel; it only loads its XAML.
 */
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.Views
{
    [DataTemplated(typeof(ConnectorX509PageViewModel))]
    public partial class ConnectorX509PageView : UserControl
    {
        public ConnectorX509PageView()
        {
            InitializeComponent();
        }
    }
}
