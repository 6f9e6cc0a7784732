using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A desktop group of the read model.
    /// </summary>
    public class DesktopGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int DeliveryType { get; set; }

        public int DesktopKind { get; set; }

        public int DesktopsFlags { get; set; }

        public bool IsRemotePC { get; set; }

        public bool IsRemotePcGroup { get; set; }

        public bool IsEnrollmentRequired { get; set; }

        public bool UserFilterEnabled { get; set; }

        public bool DataCollectionEnabled { get; set; }

        public bool MetadataCollectionEnabled { get; set; }
    }
}
