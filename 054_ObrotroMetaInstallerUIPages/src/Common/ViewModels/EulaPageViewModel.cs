/*
 * Shows the license agreement and lets the wizard continue only after the user accepts it. Accept
 * and Reject form a pair that is always set to opposite values, and the page's own PropertyChanged
 * handler copies Accept to NextButtonEnabled. The print command opens the agreement file with its
 * associated program.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public sealed class EulaPageViewModel : BasePageViewModel
    {
        public EulaPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // The agreement is read from a fixed file name under the documentation root.
            EulaFileName = Path.Combine(InstallationEnvironment.DocumentationRoot, "Eula.rtf");

            Reject = true;

            PageTitle = PageStrings.EulaPage_PageTitle;
            NavigationTitle = PageStrings.EulaPage_NavigationTitle;

            // The handler is attached after Reject is set, and the explicit Accept and Next
            // settings below leave the page in a rejected state.
            PropertyChanged += EulaPageViewModelPropertyChanged;

            PrintCommand = new SimpleParameterCommand(PrintEula, CanPrintEula);

            Accept = false;

            NextButtonEnabled = false;
        }

        #region Page Accessors
        public SimpleParameterCommand PrintCommand { get; set; }

        #endregion

        #region BasePageViewModel Overrides
        public override bool GetPageState()
        {
            var mode = InstallationEnvironment.InstallationMode;

            // Shown only for Install or Reconfigure, when the underlying mode is not AddComponents
            // and the installation isn't resuming.
            if ((mode == InstallMode.Install || mode == InstallMode.Reconfigure) && InstallationEnvironment.UnderlyingInstallMode != InstallMode.AddComponents && !InstallationEnvironment.UserPrefs.InstallationResuming)
                return true;

            return false;
        }
        #endregion

        #region Event Handlers
        void EulaPageViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ReflectionUtilities.GetPropertyName(() => Accept))
            {
                NextButtonEnabled = Accept;
            }
        }
        #endregion

        #region Page Properties
        public string EulaFileName { get; set; }

        private bool _accept;
        public bool Accept
        {
            get { return _accept; }
            set
            {
                OnPropertyChanged(ref _accept, value, () => Accept);
                // Each setter also writes the opposite flag, so Accept = true leaves Reject false,
                // with both notified.
                OnPropertyChanged(ref _reject, !value, () => Reject);
            }
        }

        private bool _reject;
        public bool Reject
        {
            get { return _reject; }
            set
            {
                OnPropertyChanged(ref _reject, value, () => Reject);
                OnPropertyChanged(ref _accept, !value, () => Accept);
            }
        }
        #endregion

        #region Button Event Handlers
        private bool CanPrintEula(object o)
        {
            return true;
        }

        public void PrintEula(object o)
        {
            // A missing file does nothing.
            if (File.Exists(EulaFileName))
            {
                var proc = new Process();
                // Shell execution hands the file to whatever program the system associates with
                // its type.
                proc.StartInfo.UseShellExecute = true;
                proc.StartInfo.RedirectStandardOutput = false;
                proc.StartInfo.FileName = EulaFileName;
                try
                {
                    proc.Start();
                }
                catch (Exception ex)
                {
                    // Launch failures are only logged, so printing never interrupts the wizard.
                    Log.TraceErr(ex.ToString());
                    Log.TraceErr(ex.StackTrace);
                }
            }
        }
        #endregion

        #region Overrides of BasePageViewModel

        public override Result PageActivate(WizardOperation action)
        {
            base.PageActivate(action);
            return Result.Success;
        }
        #endregion
    }
}
