namespace Obrotro.MetaInstaller.Core.Telemetry.Engine
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Obrotro.MetaInstaller.Analytics;

    /// <summary>
    /// What is uploaded for a session: the session record with, at the full level, its reboot and package events.
    /// </summary>
    [DataContract]
    public class SessionContract
    {
        public SessionContract(SessionCoreDC session)
        {
            Session = session;
        }

        [DataMember(Name = "session")]
        public SessionCoreDC Session { get; private set; }

        [DataMember(Name = "reboots", EmitDefaultValue = false)]
        public List<RebootEvent> RebootList { get; set; }

        [DataMember(Name = "events", EmitDefaultValue = false)]
        public List<PkgEvent> EventList { get; set; }

        /// <summary>
        /// The least upload: the session without the identifiers of the machine.
        /// </summary>
        public void Minimize()
        {
            Session.ComputerSystemUid = null;
            Session.CryptoMachineUid = null;
            RebootList = null;
            EventList = null;
        }
    }
}
