/*
 * View tied by the DataTemplated attribute to LicenseServerErrorsViewModel; it only loads its
 * XAML, and all page logic lives in the view model.
 */
using System.Windows;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Server.Views
{
    [DataTemplated(typeof(LicenseServerErrorsViewModel))]
    public partial class LicenseServerErrorsView
    {
        public LicenseServerErrorsView()
        {
            InitializeComponent();
        }
    }
}
