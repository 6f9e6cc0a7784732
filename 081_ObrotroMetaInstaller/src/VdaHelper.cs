/*
 * Reports true only when the manager knows the VDA component, some version of it is installed, and
 * that version is at least ProductVersion.Avengers.
 */
namespace Obrotro.MetaInstaller
{
    public static class VdaHelper
    {
        public static bool IsAvengersOrNewerVdaInstalled
        {
            get
            {
                var vda = InstallationEnvironment.Manager.GetComponent<VdaMetaInstallerComponent>();
                return vda != null
                       && vda.AVersionIsInstalled
                       && (vda.InstalledProductVersion >= ProductVersion.Avengers);
            }
        }
    }
}
