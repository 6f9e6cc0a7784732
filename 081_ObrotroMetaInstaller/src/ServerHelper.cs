/*
 * Reports true only when the installation manager knows the storm broker component and some
 * version of it is installed.
 */
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller
{
    public static class ServerHelper
    {
        public static bool IsBrokerPresent
        {
            get
            {
                var broker = InstallationEnvironment.Manager.GetComponent<StormBrokerComponent>();
                return (broker != null) && (broker.AVersionIsInstalled);
            }
        }
    }
}
