/*
 * Base for broker poll definitions. Subclasses mark properties with BrokerPoll, the constructor
 * collects their names as the columns to request, PopulateBrokerProperties writes fetched values
 * back into them, and ConvertPollToModel builds the entity.
 */
using Obrotro.Monitor.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public abstract class PollableType
    {
        public abstract string BrokerKeyName { get; }
        public IList<string> BrokerColumnNames = new List<string>();

        public abstract Type ModelType { get; }

        public abstract string BrokerObjectType { get; }
        protected PollableType()
        {
            // GetType() is the runtime subclass, so its marked properties, including inherited
            // ones, are listed. The abstract members carry no attribute and are skipped.
            foreach (PropertyInfo property in GetType().GetProperties().Where(property => property.GetCustomAttributes(typeof(BrokerPollAttribute), false).Any()).ToList())
            {       
                BrokerColumnNames.Add(property.Name);
            }
        }

        public abstract EntityBase ConvertPollToModel();

        public void PopulateBrokerProperties(Dictionary<string, object> brokerPropertyNameValues)
        {
            foreach (PropertyInfo property in GetType().GetProperties().Where(property => property.GetCustomAttributes(typeof(BrokerPollAttribute), false).Any()).ToList())
            {
                // Every marked property needs a dictionary entry, or the indexer throws
                // KeyNotFoundException. A value of the wrong type makes SetValue throw.
                var value = brokerPropertyNameValues[property.Name];
                property.SetValue(this, value, null);
            }
        }
    }
}
