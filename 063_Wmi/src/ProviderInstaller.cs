/*
 * Registers this assembly's management classes with WMI when an installation tool runs its
 * installers.
 */
using System.ComponentModel;
using System.Management.Instrumentation;

/// <summary>
/// Without this attribute, installation tools would not run this installer.
/// </summary>
[RunInstaller(true)]
public class ProviderInstaller : DefaultManagementInstaller
{
    public ProviderInstaller()
    {
    }
}
