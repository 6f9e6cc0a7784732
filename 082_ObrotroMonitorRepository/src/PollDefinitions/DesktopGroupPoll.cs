/*
 * Describes the broker DesktopGroup object for polling. The BrokerPoll-marked properties name the
 * columns to fetch, UUID is the key, and ConvertPollToModel turns a filled poll into a
 * DesktopGroup model. Enum-like strings go through ConvertEnum, with Private, Unknown or
 * DesktopsOnly as the default argument.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class DesktopGroupPoll : PollableType
    {
        public override Type ModelType
        {
            get
            {
                return typeof(DesktopGroup);
            }
        }

        public override string BrokerObjectType
        {
            get
            {
                return "DesktopGroup";
            }
        }

        public override string BrokerKeyName
        {
            get 
            {
                return "UUID";
            }
        }


        [BrokerPoll]
        public Guid UUID { get; set; }

        [BrokerPoll]
        public string Name { get; set; }

        [BrokerPoll]
        public bool IsRemotePC { get; set; }
        
        [BrokerPoll]
        public string DesktopKind { get; set; }

        [BrokerPoll]
        public string SessionSupport { get; set; }

        [BrokerPoll]
        public string DeliveryType { get; set; }

        [BrokerPoll]
        public bool InMaintenanceMode { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            // UUID becomes the model Id, and InMaintenanceMode is renamed to IsInMaintenanceMode.
            // Each string is converted with its own default, for example SessionSupport with
            // SessionSupportCode.Unknown.
            return new DesktopGroup { Id = UUID, Name = Name, IsRemotePC = IsRemotePC, DesktopKind = DesktopKind.ConvertEnum(Obrotro.Monitor.Model.Enums.DesktopKind.Private), SessionSupport = SessionSupport.ConvertEnum(SessionSupportCode.Unknown), DeliveryType = DeliveryType.ConvertEnum(Obrotro.Monitor.Model.Enums.DeliveryType.DesktopsOnly), IsInMaintenanceMode = InMaintenanceMode };
        }
    }

    /// <summary>
    /// Declares no members, so PollableType's reflection finds the same inherited marked properties
    /// and the same key as in DesktopGroupPoll.
    /// </summary>
    public class FullDesktopGroupPoll : DesktopGroupPoll { }
}
