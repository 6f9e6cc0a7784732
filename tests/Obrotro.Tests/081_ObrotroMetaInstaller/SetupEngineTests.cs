using System.IO;
using Obrotro.MetaInstaller;
using Xunit;

namespace Obrotro.Tests.Part081
{
    [Collection("VdaSetup")]
    public class SetupEngineTests
    {
        [Fact]
        public void QuietInstall_InstallsTheVdaMsis_AndRemoveAllRemovesThem()
        {
            Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Install));
            Assert.NotNull(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
            Assert.Null(Msi.EnumRelatedProducts(VdaSetup.BrokerAgentUpgradeCode, 0));
            Assert.Contains("Installation completed successfully", File.ReadAllText(VdaSetup.LogFile));

            Assert.Equal(InstallResult.Success, VdaSetup.Run(InstallMode.Uninstall));
            Assert.Null(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
        }

        [Fact]
        public void QuietInstall_WithAnMsiMissingFromTheMedia_InstallsNothing()
        {
            string msi = Path.Combine(VdaSetup.Media, @"Virtual Desktop Components\WS\IcaWS_x86.msi");
            string msi64 = msi.Replace("_x86", "_x64");
            File.Move(msi, msi + ".away");
            File.Move(msi64, msi64 + ".away");
            try
            {
                Assert.Equal(InstallResult.Failed, VdaSetup.Run(InstallMode.Install));
                Assert.Null(Msi.EnumRelatedProducts(VdaSetup.IcaWsUpgradeCode, 0));
            }
            finally
            {
                VdaSetup.Run(InstallMode.Uninstall);
                File.Move(msi + ".away", msi);
                File.Move(msi64 + ".away", msi64);
            }
        }
    }
}
