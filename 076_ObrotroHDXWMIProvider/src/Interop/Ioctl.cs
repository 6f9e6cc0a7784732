namespace Obrotro.HDX.WMI.Provider.Interop
{
    /// <summary>
    /// Control codes of the ICA driver (device type FILE_DEVICE_TERMSRV); private functions follow 0x800.
    /// </summary>
    internal static class Ioctl
    {
        private const uint FILE_DEVICE_TERMSRV = 0x38;

        public static uint _ICA_CTL_CODE(int function, int method)
        {
            return (FILE_DEVICE_TERMSRV << 16) | ((uint)function << 2) | (uint)method;
        }

        public static uint _ICA_CTL_PRIVATE_CODE(int function, int method)
        {
            return _ICA_CTL_CODE(0x800 + function, method);
        }
    }
}
