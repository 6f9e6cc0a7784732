/*
 * Queues a broker event container so that a handler uploads it to the database later.
 * SendToRepository adds this object to the queue that AsyncDataQueue returns for this type and
 * site context. The handler given to that queue walks each batch of queued items. It opens a
 * separate database context and BrokerEventDataUploadRepository for every item, so one failed
 * upload is logged and does not stop the rest.
 */
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using System;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Repository.Helpers;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Event container that is queued for upload. Its constructors only pass the pipeline name, the
    /// provider name and an optional site context on to DataContainer.
    /// </summary>
    public class BrokerEventData : DataContainer, IRepositoryData
    {
        public BrokerEventData(string dataPipelineName, string providerName) : base(dataPipelineName, providerName)
        {
        }

        public BrokerEventData(string dataPipelineName, string providerName, MonitorVirtualSiteContextBase virtualSiteContext) : base(dataPipelineName, providerName, virtualSiteContext)
        {
        }

        public IList<EventPayload> Payloads { get; set; }

        /// <summary>
        /// Enqueues the current object instance to the DataMart repository
        /// </summary>
        public int SendToRepository()
        {
            // GetInstance receives the upload handler and this instance's VirtualSiteContext. The
            // handler's database context is built from that captured VirtualSiteContext, not from
            // each queued item's own context.
            AsyncDataQueue<BrokerEventData>.GetInstance((items) =>
            {
                // A null batch is ignored and nothing is uploaded.
                if (items != null)
                {
                    foreach (var brokerEventData in items)
                    {
                        try
                        {
                            // The context and repository are created per item, so a failure
                            // anywhere in one upload, including opening the context, is caught
                            // below and the loop moves on to the next item.
                            using (var context = DatabaseContext.DatabaseContextCreator(VirtualSiteContext))
                            {
                                using (var repository = new BrokerEventDataUploadRepository(context))
                                {
                                    repository.UploadData(brokerEventData);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Exception occured while processing a batch of broker operational event. {0} , {1}", e.DetailedMessage(), e.StackTrace);
                        }
                    }
                }
            }, VirtualSiteContext).Add(this);
            // Always returns 0, because the upload happens inside the queue handler and its
            // outcome is not known here.
            return 0;
        }
    }
}
