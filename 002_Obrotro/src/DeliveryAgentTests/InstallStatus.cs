/*
 * Two-state install flag; Installed is zero, so it is the default.
 */
namespace Obrotro.DeliveryAgentTests
{
    public enum InstallStatus
    {
        Installed,
        NotInstalled
    }
}
