/*
 * The three kinds of MSI operation: install, remove and upgrade.
 */
namespace Obrotro.MSILogAnalyzer
{
    public enum InstallType
    {
        Install,
        Remove,
        Upgrade
    }
}
