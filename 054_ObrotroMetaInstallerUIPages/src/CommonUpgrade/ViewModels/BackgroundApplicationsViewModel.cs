/*
 * Backs a dialog that lists processes holding files open during an upgrade or removal, split into
 * errors and warnings. Both lists are filled once in the constructor, and a null input leaves its
 * list empty. The static message properties choose the remove or upgrade wording from the
 * installation mode and insert it into the matching resource string. The two automation-name
 * properties build screen-reader text from the column headers and the fields of each listed
 * process.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls;
using Unity;
using System.Windows.Input;
using Obrotro.MetaInstaller.UI.Common.Converters;

using Obrotro.MetaInstaller.UI.Resources;

namespace Obrotro.MetaInstaller.UI.Pages.CommonUpgrade.ViewModels
{
    internal class BackgroundApplicationsViewModel : WindowBaseViewModel
    {
        public ICommand OkCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public BackgroundApplicationsViewModel(IUnityContainer container, string title, IList<LockingProcessInfo> errorProcesses,
                                               IList<LockingProcessInfo> warningProcesses)
            : base(container, title)
        {
            OkCommand = new DelegateCommand(o => Close());
            // OK calls Close() with no argument, while Cancel passes true.
            CancelCommand = new DelegateCommand(o => Close(true));
            
            // Both collections are created even when the inputs are null, so bindings always
            // receive a list, possibly an empty one.
            ErrorProcesses = new ObrotroObservableCollection<LockingProcessInfo>();
            WarningProcesses = new ObrotroObservableCollection<LockingProcessInfo>();

            if (errorProcesses != null)
            {
                ErrorProcesses.AddRange(errorProcesses);
            }
            if(warningProcesses != null)
            {
                WarningProcesses.AddRange(warningProcesses);
            }
        }

        public ObrotroObservableCollection<LockingProcessInfo> ErrorProcesses
        {
            get { return PropertyBag.GetAuto<ObrotroObservableCollection<LockingProcessInfo>>("ErrorProcesses"); }
            private set { PropertyBag.SetAuto(value, "ErrorProcesses"); }
        }

        /// <summary>
        /// Computed on every read. It raises no change notification of its own, so it reflects the
        /// contents set in the constructor.
        /// </summary>
        public bool HasErrors { get { return ErrorProcesses != null && ErrorProcesses.Any(); } }


        public ObrotroObservableCollection<LockingProcessInfo> WarningProcesses
        {
            get { return PropertyBag.GetAuto<ObrotroObservableCollection<LockingProcessInfo>>("WarningProcesses"); }
            private set { PropertyBag.SetAuto(value, "WarningProcesses"); }
        }

        public bool HasWarnings { get { return WarningProcesses != null && WarningProcesses.Any(); } }

        public static string BottomNote
        {
            get
            {
                // Uninstall mode gives the remove wording; every other mode gives the upgrade
                // wording. The same choice is repeated in the three properties below.
                string action = InstallationEnvironment.InstallationMode == InstallMode.Uninstall ? PageStrings.BackgroundApps_Remove : PageStrings.BackgroundApps_Upgrade;
                return string.Format(CultureInfo.CurrentCulture, PageStrings.BackgroundApps_BottomNote, action);
            }
        }

        public static string MustBeClosedErrorMessage
        {
            get
            {

                string action = InstallationEnvironment.InstallationMode == InstallMode.Uninstall ? PageStrings.BackgroundApps_Remove : PageStrings.BackgroundApps_Upgrade;
                return string.Format(CultureInfo.CurrentCulture, PageStrings.BackgroundApps_MustBeClosed, action);
            }
        }

        public static string WarningRebootMessage
        {
            get
            {
                string action = InstallationEnvironment.InstallationMode == InstallMode.Uninstall ? PageStrings.BackgroundApps_Remove : PageStrings.BackgroundApps_Upgrade;
                return string.Format(CultureInfo.CurrentCulture, PageStrings.BackgroundApps_WarningReboot, action);
            }
        }
        public static string WarningRebootMessageWithInstruction
        {
            get
            {
                string action = InstallationEnvironment.InstallationMode == InstallMode.Uninstall ? PageStrings.BackgroundApps_Remove : PageStrings.BackgroundApps_Upgrade;
                return string.Format(CultureInfo.CurrentCulture, PageStrings.BackgroundApps_WarningReboot_WithInstr, action);
            }
        }

        /// <summary>
        /// Builds the formatted column headers, then appends one "PID title process user" group per
        /// error entry. Example: entries 12 and 34 give the headers followed by "12 A a.exe u34 B
        /// b.exe v", because nothing is placed between entries.
        /// </summary>
        public string ErrorMessagesAutomationName
        {
            get
            {
                
                string autoString = string.Empty;
                if (HasErrors)
                {
                    string columnHeaders = string.Format(CultureInfo.CurrentCulture,
                                                         PageStrings.BackgroundApps_ColumnHeadersDescription_Format,
                                                         PageStrings.BackgroundApps_ColumnHeader_PID,
                                                         PageStrings.BackgroundApps_ColumnHeader_Title,
                                                         PageStrings.BackgroundApps_ColumnHeader_Process,
                                                         PageStrings.BackgroundApps_ColumnHeader_UserName);
                    string backGroundAppsErrors = string.Empty;
                    foreach (var errorInfo in ErrorProcesses)
                    {
                        backGroundAppsErrors += string.Format(CultureInfo.CurrentCulture, "{0} {1} {2} {3}",
                                                              errorInfo.ProcessId, errorInfo.WindowTitle,
                                                              errorInfo.ProcessName, errorInfo.UserName);
                    }

                    autoString = string.Format(CultureInfo.CurrentCulture, "{0} {1}", columnHeaders,
                                               backGroundAppsErrors);

                }
                // With no errors, an empty string is still passed through GetCleanText.
                return ScreenReaderTextConverter.GetCleanText(autoString);
               
            }
        }
        /// <summary>
        /// Same construction as ErrorMessagesAutomationName, applied to the warning list with the
        /// same header format and entry layout.
        /// </summary>
        public string WarningMessagesAutomationName
        {
            get
            {
                
                string autoString = string.Empty;
                if (HasWarnings)
                {
                    string columnHeaders = string.Format(CultureInfo.CurrentCulture,
                        PageStrings.BackgroundApps_ColumnHeadersDescription_Format,
                        PageStrings.BackgroundApps_ColumnHeader_PID,
                        PageStrings.BackgroundApps_ColumnHeader_Title,
                        PageStrings.BackgroundApps_ColumnHeader_Process,
                        PageStrings.BackgroundApps_ColumnHeader_UserName);
                    string backGroundAppsWarnings = string.Empty;
                    foreach (var warningInfo in WarningProcesses)
                    {
                        backGroundAppsWarnings += string.Format(CultureInfo.CurrentCulture, "{0} {1} {2} {3}",
                                                                warningInfo.ProcessId, warningInfo.WindowTitle,
                                                                warningInfo.ProcessName, warningInfo.UserName);
                    }

                    autoString = string.Format(CultureInfo.CurrentCulture, "{0} {1}", columnHeaders,
                                               backGroundAppsWarnings);

                }
                // With no warnings, an empty string is still passed through GetCleanText.
                return ScreenReaderTextConverter.GetCleanText(autoString);
                
            }
        }
    }
}
