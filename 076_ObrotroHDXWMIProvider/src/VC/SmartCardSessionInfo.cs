using System;
using Obrotro.HDX.WMI.Provider.Interop;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Represents session info for the SmartCard Virtual Channel
    /// </summary>
    internal class SmartCardSessionInfo
    {
        /// <summary>
        /// Smart Card Readers in the session
        /// </summary>
        public SmartCardDeviceInfo[] Readers { get; set; }
        /// <summary>
        /// Session ID
        /// </summary>
        public UInt32 SessionID { get; set; }
        /// <summary>
        /// Indicates whether this session is in use
        /// </summary>
        public Boolean InUse { get; set; }
        /// <summary>
        /// Sequence number
        /// </summary>
        public UInt32 SequenceNumber { get; set; }
        /// <summary>
        /// Number of executed Smart Card calls
        /// </summary>
        public Int32 NumExecutedSCardCalls { get; set; }
        /// <summary>
        /// Number of periodical pending calls, Applicable only on a Session local VDA smartcard inserted (no gesture)
        /// </summary>
        public Int32 NumPendingGetStatusChanges { get; set; }
        /// <summary>
        /// Number of pending SSCardEndTransaction calls
        /// </summary>
        public Int32 NumPendingTransactions { get; set; }
        /// <summary>
        /// Number of pending calls to establish a Resource Manager context
        /// </summary>
        public Int32 NumPendingResourceManagerQueryRunnings { get; set; }
    }
}
