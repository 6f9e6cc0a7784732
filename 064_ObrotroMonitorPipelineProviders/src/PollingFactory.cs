using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.PollDefinitions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrotro.Monitor.Pipeline.Providers
{
    internal static class PollingFactory
    {
        /// <summary>
        /// Caches the first instance seen per type, which later calls reuse in place of the object
        /// passed in. The dictionary is static and has no lock.
        /// </summary>
        private static readonly Dictionary<Type, PollableType> PollableTypeDictionary = new Dictionary<Type, PollableType>();
        
        /// <summary>
        /// Polls the broker for all objects associated with the type given (ie. Desktop, Machine, Session, Catalog)
        /// </summary>
        public static IList<PollableType> PollBrokerObjects(PollableType pollObject, string[] ids, CancellationToken stopToken)
        {
            var objectList = new List<PollableType>();

            if (stopToken.IsCancellationRequested)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Broker polling was cancelled. Stopping poll");
                return objectList;
            }

            // The Broker allows cross-product queries during a Poll operation.  So we will want to query in MAX_ROWS segments in case there
            // are more than that across all objects (ex. Machine X Desktops X Session)
            Type pollType = pollObject.GetType();

            // Only the first instance of each type is used for column names and broker keys; later
            // instances are replaced by the cached one.
            if (!PollableTypeDictionary.ContainsKey(pollType))
            {
                PollableTypeDictionary[pollType] = pollObject;
            }
            else
            {
                pollObject = PollableTypeDictionary[pollType];
            }
                
            IList<string> brokerProperties = pollObject.BrokerColumnNames;

            if(ids != null)
            {
                int MAX_ROWS = MonitorSystemConfiguration.GetInstance().MaxItemsPerBrokerPoll;

                // Example: 2500 ids with a limit of 1000 make three requests of 1000, 1000 and
                // 500. A limit of zero or less would never advance the loop.
                for (int curStart = 0; curStart < ids.Length; curStart = curStart + MAX_ROWS)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Polling broker for {0} - starting index {1}, requested {2} out of {3}.", pollType.ToString(), curStart, MAX_ROWS, ids.Length);
                    string[] segment = ids.Skip(curStart).Take(MAX_ROWS).ToArray();

                    PollAndPopulateBrokerObjects(pollObject, pollType, objectList, segment, brokerProperties);

                    // Cancellation is checked only between chunks, so a request in progress always
                    // finishes first.
                    if (stopToken.IsCancellationRequested)
                    {
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Broker polling was cancelled. Stopping poll");
                        break; 
                    }
                }
            }
            else
            {
                PollAndPopulateBrokerObjects(pollObject, pollType, objectList, null, brokerProperties);
            }

            return objectList;
        }

        /// <summary>
        /// Appends to objectList. A null reply from the broker adds nothing and raises no error.
        /// </summary>
        private static void PollAndPopulateBrokerObjects(PollableType pollObject, Type pollType, List<PollableType> objectList, string[] idsToPoll, IList<string> brokerProperties)
        {
            // make the request to the broker
            var pollData = BrokerClient.GetBrokerObjects(pollObject.BrokerObjectType, idsToPoll, pollObject.BrokerKeyName, brokerProperties.ToArray(), false, null);

            if (pollData != null)
            {
                // convert it to a list of polledobjects and return it
                foreach (Dictionary<string, object> dict in pollData)
                {
                    // Each polled type needs a public parameterless constructor.
                    PollableType polledObject = (PollableType)Activator.CreateInstance(pollType);
                    polledObject.PopulateBrokerProperties(dict);
                    objectList.Add(polledObject);
                }
            }
        }
    }
}
