/*
 * Asks Windows, on every read, whether a screen reader is active; nothing is cached.
 */
namespace Obrotro.Console.CommonControls
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Whether a screen reader is running (SPI_GETSCREENREADER).
    /// </summary>
    public static class ScreenReader
    {
        private const uint SPI_GETSCREENREADER = 0x0046;

        public static bool Enabled
        {
            get
            {
                try
                {
                    bool running = false;
                    // True only when the call succeeds and also sets the flag, which starts false.
                    // Any exception, such as user32 being unavailable, reads as false.
                    return SystemParametersInfo(SPI_GETSCREENREADER, 0, ref running, 0) && running;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, [MarshalAs(UnmanagedType.Bool)] ref bool pvParam, uint fWinIni);
    }
}
