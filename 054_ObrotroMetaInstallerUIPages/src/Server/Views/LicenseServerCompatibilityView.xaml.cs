/*
 * Code-behind for the view that the DataTemplated attribute ties to
 * LicenseServerCompatiblityViewModel. Besides loading its XAML, it handles the more-info click by
 * opening the express-edition link.
 */
using System;
using System.Diagnostics;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Server.Views
{
    [DataTemplated(typeof(LicenseServerCompatiblityViewModel))]
    public partial class LicenseServerCompatibilityView
    {
        public LicenseServerCompatibilityView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the link through the shell's open verb. A failed launch is logged and swallowed,
        /// so the page stays usable.
        /// </summary>
        private void MoreInfoClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Process webpage = new Process();
            webpage.StartInfo.UseShellExecute = true;
            webpage.StartInfo.RedirectStandardOutput = false;
            webpage.StartInfo.FileName = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_ExpressEditionNotAllowedLink;
            webpage.StartInfo.Verb = "open";
            try
            {
                webpage.Start();
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
        }
    }
}
