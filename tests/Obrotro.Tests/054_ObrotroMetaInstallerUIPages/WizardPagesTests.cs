/*
 * Builds the VDA wizard's data model on the static InstallationEnvironment engine state and checks
 * that each page view model writes its choices back into UserPrefs, keeps saved values when
 * resuming, and drives the install. Every test rebuilds that static state through NewModel, which
 * is why the tests share one collection and do not run side by side. RunWizardInstall walks the
 * wizard from the progress page to the finished page and waits for the finished page's activation,
 * so the install tests read results only after the worker is done.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.Tests.Part081;
using Unity;
using Xunit;

namespace Obrotro.Tests.Part054
{
    /// <summary>
    /// The VDA wizard's view models without their windows (WPF does not run under Mono), on the engine (081) set up as
    /// the setup program sets it up, against the media and MSI stand-in of the 081 tests.
    /// </summary>
    [Collection("VdaSetup")]
    public class WizardPagesTests : VdaSetup.Test
    {
        /// <summary>
        /// Resets every static engine field a page reads: preferences with two space-separated
        /// controllers and RemotePC as the saved environment, the install mode, a new Unity
        /// container, the manager whose log is set up from those preferences, and the media root;
        /// then adds the one component group and lets the model rebuild its prerequisites.
        /// </summary>
        private static VdaDataModel NewModel(bool resuming = false)
        {
            InstallationEnvironment.UserPrefs = new UserPreferences
            {
                UIMode = InstallUIMode.Quiet,
                NoReboot = true,
                DisableOSCheck = true,
                UserOverridenMediaFeature = true,
                LogPath = VdaSetup.Work,
                InstallDirectory = Path.Combine(VdaSetup.Work, "Program Files"),
                ControllerNames = "ddc1.example ddc2.example",
                InstallationResuming = resuming,
                VdaEnvironmentMode = VdaEnvironment.RemotePC
            };
            InstallationEnvironment.UserPrefs.ExcludeComponentsList.Add("ComponentBrokerAgent");
            InstallationEnvironment.UserPrefs.ExcludeComponentsList.Add("Obrotro Virtual Desktop Agent");
            InstallationEnvironment.InstallationMode = InstallMode.Install;
            InstallationEnvironment.Container = new UnityContainer();
            var manager = new InstallationManager(ProductName.Vda);
            InstallationEnvironment.Manager = manager;
            manager.ReadUserPreferencesAndInitLog("RalveVanSetup");
            InstallationEnvironment.CDRoot = VdaSetup.Media;

            // As the VDA setup program builds its wizard (CreateWizardViewModel).
            var model = new VdaDataModel();
            model.ComponentGroups.Add(new ComponentGroupViewModel(new XdsComponentGroup(manager), model));
            model.UpdatePrerequisiteList();
            return model;
        }

        [Fact]
        public void EnvironmentPage_PutsTheChoiceIntoTheEngine_AndKeepsTheSavedOneOnResume()
        {
            var page = new EnvironmentPageViewModel(null, NewModel());
            // On a fresh install the page has written its own default into the preferences,
            // replacing the RemotePC set by NewModel.
            Assert.Equal(VdaEnvironment.EndUser, InstallationEnvironment.UserPrefs.VdaEnvironmentMode);

            page.Environment = VdaEnvironment.MasterImagePvs;
            Assert.Equal(VdaEnvironment.MasterImagePvs, InstallationEnvironment.UserPrefs.VdaEnvironmentMode);

            // On resume the page shows the saved RemotePC instead of writing its default.
            Assert.Equal(VdaEnvironment.RemotePC, new EnvironmentPageViewModel(null, NewModel(resuming: true)).Environment);
        }

        [Fact]
        public void ComponentPage_ShowsTheEnginesFolder_RefusesOneUnderUsers_AndOffersTheVdaGroup()
        {
            string users = Path.Combine(VdaSetup.Work, "Users");
            // On Mono the local application data folder follows XDG_DATA_HOME, so it resolves
            // under Work/Users/tester for this test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(users, "tester", "AppData", "Local"));
            try
            {
                var model = NewModel();
                var page = new ComponentPageViewModel(null, model);
                string folder = InstallationEnvironment.UserPrefs.InstallDirectory;
                Assert.True(page.CanChangeInstallPath);
                Assert.Equal(folder, page.InstallPath);

                page.InstallPath = Path.Combine(users, "tester", "Obrotro");
                // The path under that users folder is refused: the preferences keep the old
                // folder.
                Assert.Equal(folder, InstallationEnvironment.UserPrefs.InstallDirectory);

                // The group list is filled on activation; its only group is selected and cannot be
                // cleared.
                page.PageActivate(WizardOperation.Next);
                var vda = page.AvailableComponentGroups.Single();
                Assert.IsType<XdsComponentGroup>(vda.ComponentGroup);
                Assert.True(vda.IsSelected);
                Assert.False(vda.Enabled);
                Assert.True(page.NextButtonEnabled);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }

        [Fact]
        public void ControllerPage_ListsTheAddresses_RefusesEmptyAndRepeatedOnes_AndHandsTheListToTheEngine()
        {
            var model = NewModel();
            var page = new VdaControllerPageViewModel(null, model);
            Assert.Equal(new[] { "ddc1.example", "ddc2.example" }, page.RegistryBasedAddresses.Select(a => a.Address));
            Assert.Equal(AddressType.RegistryBasedEntry, page.AddressType.TypeOfAddress);

            // Empty, blank, and a repeat that differs only in case and a trailing space all
            // disable Add; the value is also the assertion message.
            foreach (var refused in new[] { null, "", "   ", "DDC2.example " })
            {
                page.CurrentRegistryBasedAddress.Address = refused;
                Assert.False(page.AddCommand.CanExecute(null), refused);
            }

            page.CurrentRegistryBasedAddress.Address = "ddc3.example";
            Assert.True(page.AddCommand.CanExecute(null));

            // Each delete writes the remaining list back to ControllerNames; with none left the
            // string is empty and Next is disabled.
            page.DeleteCommand.Execute(page.RegistryBasedAddresses[0]);
            Assert.Equal("ddc2.example", InstallationEnvironment.UserPrefs.ControllerNames);
            Assert.True(page.NextButtonEnabled);
            page.DeleteCommand.Execute(page.RegistryBasedAddresses[0]);
            Assert.Equal(string.Empty, InstallationEnvironment.UserPrefs.ControllerNames);
            Assert.False(page.NextButtonEnabled);
        }

        [Fact]
        public void ControllerPage_DeletingTheEntryBeingEdited_EndsTheEdit()
        {
            var page = new VdaControllerPageViewModel(null, NewModel());
            // Edit and then delete the same entry: afterwards the remaining entry can be edited
            // again, and the one address left keeps Next enabled.
            page.EditCommand.Execute(page.RegistryBasedAddresses[0]);
            page.DeleteCommand.Execute(page.RegistryBasedAddresses[0]);

            Assert.True(page.EditCommand.CanExecute(page.RegistryBasedAddresses[0]));
            Assert.True(page.NextButtonEnabled);
        }

        /// <summary>
        /// The usage-data options act as radio buttons: the binding of the one left sets it false, which keeps the new
        /// choice.
        /// </summary>
        [Fact]
        public void LicenseServerTelemetryPage_KeepsTheChosenOption_WhenAnotherIsCleared()
        {
            var page = new LicenseServerComplianceViewModel(null, NewModel());
            page.CallHomeChecked = true;
            page.CeipChecked = true;
            // Clearing CallHome after CEIP was chosen leaves CEIP set and Neither clear; the
            // preference itself stays Unidentified after these setters.
            page.CallHomeChecked = false;

            Assert.Equal(new[] { false, true, false }, new[] { page.CallHomeChecked, page.CeipChecked, page.NeitherChecked });
            Assert.Equal(LicenseServerTelemetryData.Unidentified, InstallationEnvironment.UserPrefs.LicenseServerTelemetryData);
        }

        [Fact]
        public void ProgressPage_InstallsTheChosenGroupsThroughTheEngine_AndShowsEachGroupsProgress()
        {
            var (model, wizard) = RunWizardInstall();
            try
            {
                Assert.Equal(ProgressState.Installed, model.ComponentGroups.Single().Progress);
                Assert.Equal(InstallResult.Success, model.Result);
                // Finding a related product for the upgrade code shows the package was registered
                // through Msi.
                Assert.NotNull(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
                Assert.Equal(FinishedState.Complete, ((FinishedPageViewModel)wizard.CurrentPage).State);
            }
            finally
            {
                // Uninstalling afterwards leaves the next test without the installed product.
                VdaSetup.Run(InstallMode.Uninstall);
            }
        }

        [Fact]
        public void ProgressPage_ShowsTheGroupThatFailed_AndTheFinishedPageTheFailure()
        {
            string msi = Path.Combine(VdaSetup.Media, @"Virtual Desktop Components\WS\IcaWS_x86.msi");
            string msi64 = msi.Replace("_x86", "_x64");
            // With both IcaWS packages moved away the group's install fails; they are moved back
            // after the uninstall in finally.
            File.Move(msi, msi + ".away");
            File.Move(msi64, msi64 + ".away");
            try
            {
                var (model, wizard) = RunWizardInstall();
                Assert.Equal(ProgressState.Failed, model.ComponentGroups.Single().Progress);
                Assert.Equal(InstallResult.Failed, model.Result);
                Assert.Equal(FinishedState.Failed, ((FinishedPageViewModel)wizard.CurrentPage).State);
            }
            finally
            {
                VdaSetup.Run(InstallMode.Uninstall);
                File.Move(msi + ".away", msi);
                File.Move(msi64 + ".away", msi64);
            }
        }

        /// <summary>
        /// The VDA wizard from its progress page on: the install runs on the page's worker, then the wizard moves on
        /// to the finished page.
        /// </summary>
        private static (VdaDataModel, VdaMainWindowViewModel) RunWizardInstall()
        {
            var model = NewModel();
            // Initialize builds the wizard's pages from the container and model; the progress and
            // finished pages are each found exactly once below.
            var wizard = new VdaMainWindowViewModel(InstallationEnvironment.Container, model, null, "VDA setup");
            wizard.Initialize();
            model.ConfigureRemoteAssistance = false; // its tool (077) is not on the test media
            Assert.Equal(ProgressState.NotStarted, model.ComponentGroups.Single().Progress);
            var progress = wizard.Pages.OfType<ProgressPageViewModel>().Single();
            using (var finished = new ManualResetEventSlim())
            {
                // The wizard shows the finished page first and activates it then (which sets its state).
                wizard.Pages.OfType<FinishedPageViewModel>().Single().OnPageActivate += finished.Set;
                // The progress page is made current before its activation, as the wizard does when
                // moving to it.
                wizard.CurrentPage = progress;
                progress.PageActivate(WizardOperation.Next);
                // Wait returns false rather than throwing after 60 s, so a stuck install shows up
                // as failing state assertions in the caller.
                finished.Wait(60000);
            }

            return (model, wizard);
        }
    }
}
