/*
 * One enum member as a data-service entity, keyed on its integer Value and carrying its name.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.VShared
{
    [DataServiceKey("Value")]
    public class MonitoringEnumItem
    {
        public MonitoringEnumItem()
        {
            Value = 0;
        }
        public Int32 Value { get; set; }

        public String Name { get; set; }
    }
}
