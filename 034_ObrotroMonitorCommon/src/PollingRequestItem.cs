namespace Obrotro.Monitor.Common
{
    using System;

    /// <summary>
    /// Container class created when queueing a polling request.
    /// </summary>
    public class PollingRequestItem
    {
        public PollingRequestItem(Type itemType, string[] itemIds)
        {
            ItemType = itemType;
            ItemIds = itemIds;
        }

        public Type ItemType { get; set; }

        public string[] ItemIds { get; set; }
    }
}
