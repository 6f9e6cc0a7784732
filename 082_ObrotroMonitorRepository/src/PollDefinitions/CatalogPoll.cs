/*
 * Maps a polled broker Catalog record, keyed by UUID, onto a Catalog model. Each string code is
 * passed to ConvertEnum together with a fallback value of its target enum (Other, Unknown,
 * Undefined or None), while the nullable physical-machine flag and provisioning scheme id are
 * copied as they are, so null stays null.
 */
using System;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class CatalogPoll : PollableType
    {
        public override Type ModelType => typeof(Catalog);

        public override string BrokerObjectType => "Catalog";
        public override string BrokerKeyName => "UUID";

        [BrokerPoll]
        public Guid UUID { get; set; }

        [BrokerPoll]
        public string Name { get; set; }

        [BrokerPoll]
        public string ProvisioningType { get; set; }

        [BrokerPoll]
        public string PersistUserChanges { get; set; }

        [BrokerPoll]
        public bool? MachinesArePhysical { get; set; }

        [BrokerPoll]
        public string AllocationType { get; set; }

        [BrokerPoll]
        public string SessionSupport { get; set; }

        [BrokerPoll]
        public Guid? ProvisioningSchemeId { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            // SessionSupport is converted to a BrokerCodes enum with None as its fallback, not to
            // a model enum like the other codes.
            return new Catalog
            {
                Id = UUID,
                Name = Name,
                ProvisioningType = ProvisioningType.ConvertEnum(Model.Enums.ProvisioningType.Other),
                PersistentUserChanges = PersistUserChanges.ConvertEnum(PersistentUserChangesType.Unknown),
                IsMachinePhysical = MachinesArePhysical,
                AllocationType = AllocationType.ConvertEnum(Model.Enums.AllocationType.Undefined),
                SessionSupport = SessionSupport.ConvertEnum(Fma.Monitor.BrokerCodes.SessionSupportCode.None),
                ProvisioningSchemeId = ProvisioningSchemeId
            };
        }
    }
}
