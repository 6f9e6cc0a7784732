using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.Views
{
    /// <summary>
    /// The environment choice of the VDA wizard.
    /// </summary>
    [DataTemplated(typeof(EnvironmentPageViewModel))]
    public partial class EnvironmentPageView
    {
        public EnvironmentPageView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// The port on which the VDA reaches its controllers.
    /// </summary>
    [DataTemplated(typeof(PortPageViewModel))]
    public partial class PortPageView
    {
        public PortPageView()
        {
            InitializeComponent();
        }
    }
}
