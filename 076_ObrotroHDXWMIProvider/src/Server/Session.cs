using System;

namespace Obrotro.WMIProvider.Server
{
    /// <summary>
    /// One ICA session of this machine.
    /// </summary>
    public class Session
    {
        public uint ID { get; set; }

        public Guid? Key { get; set; }

        public string UserSID { get; set; }
    }
}
