using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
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
    /// The VDA wizard as the setup program builds it (CreateWizardViewModel), followed across its pages: the firewall
    /// choice into the engine, an aborted removal to the finished page, and the data templates that the WPF start
    /// loads for its pages and its autorun chooser.
    /// </summary>
    [Collection("VdaSetup")]
    public class WizardJoinsTests : VdaSetup.Test
    {
        private static VdaMainWindowViewModel NewWizard(InstallMode mode)
        {
            InstallationEnvironment.UserPrefs = new UserPreferences { UIMode = InstallUIMode.Quiet, NoReboot = true, DisableOSCheck = true, LogPath = VdaSetup.Work };
            InstallationEnvironment.InstallationMode = mode;
            InstallationEnvironment.Container = new UnityContainer();
            var manager = new InstallationManager(ProductName.Vda);
            InstallationEnvironment.Manager = manager;
            manager.ReadUserPreferencesAndInitLog("RalveVanSetup");
            InstallationEnvironment.CDRoot = VdaSetup.Media;
            var model = new VdaDataModel();
            model.ComponentGroups.Add(new ComponentGroupViewModel(new XdsComponentGroup(manager), model));
            var wizard = new VdaMainWindowViewModel(InstallationEnvironment.Container, model, null, "VDA setup");
            wizard.Initialize();
            return wizard;
        }

        [Fact]
        public void FirewallPage_PutsTheChoiceWhereTheComponentsConfigurationReadsIt()
        {
            var firewall = NewWizard(InstallMode.Install).Pages.OfType<FirewallPageViewModel>().Single();
            firewall.AutomaticFirewallConfig = true;
            Assert.True(InstallationEnvironment.UserPrefs.ChangeFirewall);
            firewall.AutomaticFirewallConfig = false;
            Assert.False(InstallationEnvironment.UserPrefs.ChangeFirewall);
        }

        [Fact]
        public void SummaryPage_AbortsARemovalWithoutWmi_AndTheFinishedPageShowsTheCancel()
        {
            var wizard = NewWizard(InstallMode.Remove);
            var summary = wizard.Pages.OfType<VdaSummaryPageViewModel>().Single();
            wizard.CurrentPage = summary;
            Assert.Equal(Result.Failure, summary.PageActivate(WizardOperation.Next));
            Assert.Equal(FinishedState.Canceled, Assert.IsType<FinishedPageViewModel>(wizard.CurrentPage).State);
        }

        [Fact]
        public void WpfStart_FindsADataTemplateForEachPageAndForTheAutorunChooser_InTheUIAssemblysPageDictionary()
        {
            // The dictionary of UI;component/Resources/PageDictionary.xaml, compiled (BAML) into the assembly UI; WPF
            // does not run here, so the types it names are read from it.
            string dictionary;
            using (var resources = new ResourceReader(Assembly.Load("UI").GetManifestResourceStream("UI.g.resources")))
            {
                resources.GetResourceData("resources/pagedictionary.baml", out string type, out byte[] data);
                dictionary = Encoding.UTF8.GetString(data);
            }

            foreach (var page in NewWizard(InstallMode.Install).Pages)
            {
                Assert.Contains(page.GetType().FullName, dictionary);
            }

            Assert.Contains("Vda.ViewModels." + nameof(VdaAutoRunViewModel), dictionary);
        }
    }
}
