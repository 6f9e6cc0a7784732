/*
 * Queues a VDA event container so that a handler uploads it to the database later.
 * SendToRepository adds this object to the queue that AsyncDataQueue returns for this type and
 * site context. For each non-null batch, the handler opens one database context and one
 * VdaEventDataUploadRepository and uploads the items in order.
 */
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using System.Collections.Generic;
using Obrotro.Monitor.Repository.Helpers;

namespace Obrotro.Monitor.Repository
{
    public class VdaEventData: DataContainer, IRepositoryData
    {
        public VdaEventData(string dataPipelineName, string providerName) : base(dataPipelineName, providerName)
        {
        }

        public VdaEventData(string dataPipelineName, string providerName, MonitorVirtualSiteContextBase virtualSiteContext) : base(dataPipelineName, providerName, virtualSiteContext)
        {
        }

        public IList<EventPayload> Payloads { get; set; }

        /// <summary>
        /// Enqueues the current object instance to the DataMart repository
        /// </summary>
        public int SendToRepository()
        {
            // The handler's context comes from the VirtualSiteContext of the instance making this
            // call, captured in the closure.
            AsyncDataQueue<VdaEventData>.GetInstance((items) =>
            {
                if (items != null)
                {
                    // One context and repository are shared by the whole batch and disposed when
                    // it ends.
                    using (var context = DatabaseContext.DatabaseContextCreator(VirtualSiteContext))
                    {
                        using (var repository = new VdaEventDataUploadRepository(context))
                        {
                            foreach (var vdaData in items)
                            {
                                // There is no exception handling here: a failing upload ends the
                                // loop, so later items in the same batch are not uploaded by this
                                // call.
                                repository.UploadData(vdaData);
                            }
                        }
                    }
                }
            }, VirtualSiteContext).Add(this);
            // Always returns 0; the upload result is known only inside the handler.
            return 0;
        }
    }
}
