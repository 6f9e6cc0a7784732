using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Repository.PollDefinitions;
using Obrotro.Fma.Sdk.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// This class implements the factory method pattern for a collection of AppinfoPollTypes like Hypervisor Connections, Persisted Applications, Machines, etc.
    /// </summary>
    internal class VirtualSitePollingFactory
    {
        #region Data Members
        /// <summary>
        /// One instance is cached per concrete poll type, and the first instance passed in for a
        /// type is reused by every later call for that type.
        /// </summary>
        private readonly Dictionary<Type, PollableType> PollableTypeDictionary;
        private MonitorVirtualSiteContextBase myVirtualSiteContext;
        #endregion

        #region Constructor
        public VirtualSitePollingFactory(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            myVirtualSiteContext = virtualSiteContext;
            PollableTypeDictionary = new Dictionary<Type, PollableType>();
        }
        #endregion

        public IList<PollableType> PollBrokerObjects(PollableType pollObject, string[] ids, CancellationToken stopToken)
        {            
            List<PollableType> objectList = new List<PollableType>();
            if (stopToken.IsCancellationRequested)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Broker polling was cancelled. Stopping poll");
                return objectList;
            }
            // The runtime type is used as the key, so subclasses of PollableType are cached
            // separately and get their own instances.
            Type pollType = pollObject.GetType();
            if (!PollableTypeDictionary.ContainsKey(pollType))
            {
                PollableTypeDictionary[pollType] = pollObject;
            }
            else
            {
                // When the type is already cached, the instance passed in is replaced, so its
                // column names and broker settings are not used for this poll.
                pollObject = PollableTypeDictionary[pollType];
            }
            IList<string> brokerProperties = pollObject.BrokerColumnNames;
            // The pollableObject has parameters which get fed to the broker client to actually execute the poll.
            // Once we have gotten a list of results back, we iterate through the results creating appinfo app poll types which can then be serialized.
            // We will use the factory method patttern where we will have a list of appinfotypes, we will have that the specify the column names, query type & poll type name
            if(ids != null)
            {
                // This is the batch size. With 250 ids and a size of 100, three polls cover
                // indexes 0-99, 100-199 and 200-249. If the size is zero or less, skipIndex never
                // advances and the loop does not end.
                int batchSize = myVirtualSiteContext.MonitorSystemConfiguration.MaxItemsPerBrokerPoll;
                int skipIndex = 0;
                while (skipIndex < ids.Length)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Polling broker for {0} - starting index {1}, requested {2} out of {3}.", pollType.ToString(), skipIndex, batchSize, ids.Length);
                    var pollIds = ids.Skip(skipIndex).Take(batchSize).ToArray();
                    PollAndPopulateBrokerObjects(pollObject, pollType, objectList, pollIds, brokerProperties);
                    // Cancellation is checked only after a batch has been polled, so a batch that
                    // is in flight always finishes. Results gathered so far are returned rather
                    // than discarded.
                    if (stopToken.IsCancellationRequested)
                    {
                        StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Broker polling was cancelled. Stopping poll");
                        break;
                    }
                    skipIndex += batchSize;                                        
                }                
            }
            else
            {
                // A null id list makes a single unbatched poll, with null passed as the id filter
                // for the broker. An empty array instead skips the loop and returns no results.
                PollAndPopulateBrokerObjects(pollObject, pollType, objectList, null, brokerProperties);            
            }
            return objectList;
        }

        /// <summary>
        /// Appends to objectList in place. A null result from the broker adds nothing and raises no
        /// error.
        /// </summary>
        private void PollAndPopulateBrokerObjects(PollableType pollObject, Type pollType, List<PollableType> objectList, string[] idsToPoll, IList<string> brokerProperties)
        {
            var brokerObjects = ((VirtualSiteBrokerClient)myVirtualSiteContext.VirtualSiteBrokerClient).GetBrokerObjects(
                                                                            pollObject.BrokerObjectType,
                                                                            idsToPoll,
                                                                            pollObject.BrokerKeyName,
                                                                            brokerProperties.ToArray(),
                                                                            false,
                                                                            null);
            if (brokerObjects != null)
            {
                foreach (var brokerObject in brokerObjects)
                {
                    // Every result gets a new instance of the poll type, so each PollableType
                    // subclass needs a public parameterless constructor.
                    PollableType byIdPollType = (PollableType)Activator.CreateInstance(pollType);
                    byIdPollType.PopulateBrokerProperties(brokerObject); 
                    objectList.Add(byIdPollType);
                }
            }
        }
    }
}
