namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Exit codes of a component's own setup program: 0 done, 3010 done with a reboot pending.
    /// </summary>
    public enum ProcessReturnCode
    {
        Success = 0,
        UninstallSuccess = 3010
    }
}
