using System;
using Obrotro.HDX.WMI.Provider.Interop;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Represents Smart Card device info
    /// </summary>
    internal class SmartCardDeviceInfo
    {
        /// <summary>
        /// Reader update sequence number
        /// </summary>
        public Int32 UpdateSeqNumber { get; set; }
        /// <summary>
        /// Reader name
        /// </summary>
        public String ReaderName { get; set; }
        /// <summary>
        /// Reader state
        /// </summary>
        public SmartCardState StateBitMask { get; set; }
        /// <summary>
        /// Reader ATR
        /// </summary>
        public Byte[] Atr { get; set; }
    }
}
