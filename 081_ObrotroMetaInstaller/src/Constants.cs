namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Exit codes shared by the components' setup programs.
    /// </summary>
    public static class Constants
    {
        public const int SUCCESS_REBOOT_REQUIRED = (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED;
    }
}
