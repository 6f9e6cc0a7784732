/*
 * Application kinds; HostedOnDesktop is 0 and so the default.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum ApplicationType
    {
        HostedOnDesktop,
        InstalledOnClient,
        Other,
    }
}
