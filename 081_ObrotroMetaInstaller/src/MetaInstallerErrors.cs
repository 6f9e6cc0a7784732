namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Error numbers that a MetaInstallerException carries for a component's configuration tool.
    /// </summary>
    public enum MetaInstallerErrors
    {
        FileNotFound = 1,
        PortInUse = 2,
        ToolFailed = 3
    }
}
