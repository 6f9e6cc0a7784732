namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The Windows Installer return codes that the setup engine tells apart (winerror.h values).
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        MoreData = 234,
        NoMoreItems = 259,
        ERROR_SUCCESS_REBOOT_INITIATED = 1641,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010
    }
}
