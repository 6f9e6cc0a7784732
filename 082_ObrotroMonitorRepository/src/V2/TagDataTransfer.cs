using System;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// A tag of a desktop group.
    /// </summary>
    public class TagDataTransfer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
