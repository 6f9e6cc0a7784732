/*
 * One enum type as a data-service entity keyed on its type name. The constructor creates the
 * Values list, which callers can fill but not replace.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.VShared
{
    [DataServiceKey("TypeName")]
    public class MonitoringEnumeration
    {
        public MonitoringEnumeration()
        {
            Values = new List<MonitoringEnumItem>();
        }
        public String TypeName { get; set; }
        public IList<MonitoringEnumItem> Values { get; private set; }
    }      
}
