/*
 * Shows the license server compliance page and opens a link taken from the page strings when the
 * more-info control is clicked. The link is started through the shell, so the system's default
 * handler for it runs. A failure to start is logged and not rethrown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    /// <summary>
    /// Interaction logic for LicenseServerCompliancePageView.xaml
    /// </summary>
    [Console.CommonControls.DataTemplated(typeof(LicenseServerComplianceViewModel))]
    public partial class LicenseServerCompliancePageView
    {
        /// <summary>
        /// .ctor
        /// </summary>
        public LicenseServerCompliancePageView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (!(this.DataContext is LicenseServerComplianceViewModel vm))
            {
                return;
            }
        }

        private void MoreInfoClick(object sender, RoutedEventArgs e)
        {
            string uriText = PageStrings.LicenseServerTelemetryPage_Link;
            var proc = new Process();
            // UseShellExecute lets Process.Start hand a link, rather than an executable path, to
            // the shell.
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.FileName = uriText;

            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the click otherwise has no effect.
                Log.TraceErr("$ERR: Unable to open the link {0}", ex.Message);
            }
        }
    }
}
