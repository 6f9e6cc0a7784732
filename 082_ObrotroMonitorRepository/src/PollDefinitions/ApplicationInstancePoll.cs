/*
 * Reads broker ApplicationInstance records, keyed by Uid, and turns each into an
 * ApplicationInstance model that links an application id to a session key; the overrides name the
 * model type, the broker object and its key field.
 */
using System;
using Obrotro.Monitor.Model;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class ApplicationInstancePoll : PollableType
    {
        public override Type ModelType => typeof(ApplicationInstance);

        public override string BrokerObjectType => "ApplicationInstance";
        public override string BrokerKeyName => "Uid";

        [BrokerPoll]
        public Guid ApplicationUUID { get; set; }

        [BrokerPoll]
        public Guid SessionKey { get; set; }

        [BrokerPoll]
        public int Instances { get; set; }

        /// <summary>One instance of the application in the session (DataUploadHelper adds one per counted instance).</summary>
        public override EntityBase ConvertPollToModel()
        {
            return new ApplicationInstance
            {
                ApplicationId = ApplicationUUID,
                SessionKey = SessionKey,
            };
        }
    }
}
