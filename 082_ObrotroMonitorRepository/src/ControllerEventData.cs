/*
 * Queues a controller event container so that a handler uploads it to the database later.
 * SendToRepository adds this object to the queue that AsyncDataQueue returns for this type and
 * site context. For each non-null batch, the handler opens one database context and one
 * ControllerEventDataUploadRepository and reuses them for every item. Each upload is wrapped on
 * its own, so a failed item is logged and the remaining items still go through the same
 * repository.
 */
using System;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using System.Collections.Generic;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Repository.Helpers;

namespace Obrotro.Monitor.Repository
{
    public class ControllerEventData : DataContainer, IRepositoryData
    {
        public ControllerEventData(string dataPipelineName, string providerName) : base(dataPipelineName, providerName)
        {
        }

        public ControllerEventData(string dataPipelineName, string providerName, MonitorVirtualSiteContextBase virtualSiteContext) : base(dataPipelineName, providerName, virtualSiteContext)
        {
        }

        public IList<EventPayload> Payloads { get; set; }
        /// <summary>
        /// Enqueues the current object instance to the DataMart repository
        /// </summary>
        public int SendToRepository()
        {
            // The handler's context comes from the VirtualSiteContext captured from the instance
            // making this call, not from each item's own.
            AsyncDataQueue<ControllerEventData>.GetInstance((items) =>
            {
                if (items != null)
                {
                    // One context and one repository serve the whole batch. Only UploadData sits
                    // inside the try, so an exception while creating either of them leaves the
                    // handler and no item of that batch is uploaded.
                    using (var context = DatabaseContext.DatabaseContextCreator(VirtualSiteContext))
                    {
                        using (var repository = new ControllerEventDataUploadRepository(context))
                        {
                            foreach (var controllerEvent in items)
                            {
                                try
                                {
                                    // A failing item is logged and the loop continues with the
                                    // same repository and context.
                                    repository.UploadData(controllerEvent);
                                }
                                catch (Exception e)
                                {
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Exception occured while processing a batch of Controller event data. {0} , {1}", e.DetailedMessage(), e.StackTrace);
                                }
                            }
                        }
                    }
                }
            }, VirtualSiteContext).Add(this);

            // Always returns 0; the upload result is only seen inside the handler.
            return 0;
        }
    }
}
