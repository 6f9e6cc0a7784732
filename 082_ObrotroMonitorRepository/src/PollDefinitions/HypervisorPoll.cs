/*
 * Maps a polled broker HypervisorConnection record, keyed by HypHypervisorConnectionUid, onto a
 * Hypervisor model that carries only the connection id and name.
 */
using System;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class HypervisorPoll : PollableType
    {
        public override Type ModelType => typeof(Hypervisor);

        public override string BrokerObjectType => "HypervisorConnection";
        public override string BrokerKeyName => "HypHypervisorConnectionUid";

        [BrokerPoll]
        public Guid HypHypervisorConnectionUid { get; set; }

        [BrokerPoll]
        public string Name { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            return new Hypervisor() { Id = HypHypervisorConnectionUid, Name = Name };
        }
    }
}
