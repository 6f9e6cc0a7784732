/*
 * Progress page for the server wizard that adds rollback on cancel to the shared progress page.
 * During an install, cancelling switches the installation mode to Uninstall, runs the same
 * DoInstall delegate over the given component groups, and then restores Install mode. The
 * _rollingBack flag set there changes how the end of all group actions is reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    internal class ServerProgressPageViewModel : ProgressPageViewModel
    {
        public ServerProgressPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel model,
                                     ReadOnlyCollection<WizardPage> pages, DoInstall doInstall)
            : base(mainWindowViewModel, model, pages, doInstall)
        {
            // During an upgrade the page hides Cancel, Next and Back and disables Cancel.
            CancelButtonEnabled = !Upgrading;
            CancelVisible = !Upgrading;
            NextVisible = !Upgrading;
            BackVisible = !Upgrading;
        }

        public override void CancelAction(ICollection<IInstallableComponentGroup> componentGroups)
        {
            // Cancelling is handled only for installs; other modes return at once.
            if (InstallationEnvironment.InstallationMode != InstallMode.Install)
            {
                return;
            }

            // If groups are already being removed, the cancel is cleared instead of starting a
            // second removal.
            if (CurrentComponentGroupAction == GroupAction.Removing)
            {
                Canceled = false;
                return;
            }

            _rollingBack = true;

            Log.TraceMsg("Wizard was cancelled, removing scheduled Obrotro components.");

            InstallationEnvironment.InstallationMode = InstallMode.Uninstall;

            Canceled = false;

            try
            {
                // Canceled is true only when the removal run finishes; an exception leaves it
                // false and marks the result as Aborted.
                DoInstall(componentGroups);
                Canceled = true;
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception thrown while cancelling. Notifying GUI to abort. Exception: {0}", e.ToString());

                Result = InstallResult.Aborted;
            }

            InstallationEnvironment.InstallationMode = InstallMode.Install;
        }

        public override void AllGroupActionsFinished()
        {
            // After a rollback the current group's progress goes back to NotStarted instead of
            // running the base completion steps.
            if (_rollingBack)
            {
                GroupsToViewModelMap[CurrentComponentGroup].Progress = ProgressState.NotStarted;
            }
            else
            {
                base.AllGroupActionsFinished();
            }
        }

        #region Private members

        private bool _rollingBack;

        #endregion
    }
}
