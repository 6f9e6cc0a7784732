using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    /// <summary>
    /// The autorun chooser: a button for each product's setup and each support page.
    /// </summary>
    [DataTemplated(typeof(AutoRunWindowViewModel))]
    public partial class AutorunView
    {
        public AutorunView()
        {
            InitializeComponent();
        }
    }
}
