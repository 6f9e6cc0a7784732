using System;
using System.Collections.Generic;
using System.Diagnostics;

using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Repository
{
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Repository.PollDefinitions;

    /// <summary>
    /// Collected container class.  This assumes that the container will only have one table of collected objects with the one type.
    /// A more advanced version might be possible so that multiple types can go into a single container.
    /// </summary>
    public class RalveVanCollectedData : DataContainer, IRepositoryData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RalveVanCollectedData" /> class.
        /// </summary>
        /// <param name="dataPipelineName">
        /// Name of pipeline this instance will be working with
        /// </param>
        /// <param name="providerName">
        /// Name of the provider that will have send it to repositories
        /// </param>
        public RalveVanCollectedData(string dataPipelineName, string providerName) : base(dataPipelineName, providerName)
        {
        }

        /// <summary>
        /// Add version to provide the virtual site context
        /// </summary>
        public RalveVanCollectedData(string dataPipelineName, string providerName, MonitorVirtualSiteContextBase virtualSiteContext)
            : base(dataPipelineName, providerName, virtualSiteContext)
        {
        }

        /// <summary>
        /// The objects that were polled
        /// </summary>
        public IList<PollableType> PolledObjects { get; set; }

        /// <summary>
        /// Type that was polled
        /// </summary>
        /// <remarks>
        /// This field is in place temporarily to support old behavior in connectiondata processing until we can replace that with new mechanism. 
        /// </remarks>
        public Type PollType { get; set; }

        /// <summary>
        /// Time that these objects were polled from
        /// </summary>
        public DateTime PollDate { get; set; }

        /// <summary>
        /// Queues this data to be sent to the repository and saved.
        /// </summary>
        public int SendToRepository()
        {
            // The upload runs later on the queue's own thread, not here, so this method returns
            // before anything is saved and no upload error ever reaches the caller.
            AsyncDataQueue<RalveVanCollectedData>.GetInstance(
                (ObjectCollection) =>
                {
                    // The queue may hand over a null collection; it is skipped so no database
                    // context is opened for nothing.
                    if (ObjectCollection != null)
                    {
                        // One context and one repository serve the whole batch and are disposed
                        // together once every container in it has been tried.
                        using (DatabaseContext dbContext = DatabaseContext.DatabaseContextCreator(VirtualSiteContext))
                        {
                            using (RalveVanCollectedDataUploadRepository repository = new RalveVanCollectedDataUploadRepository(dbContext))
                            {
                                foreach (RalveVanCollectedData dataContainer in ObjectCollection)
                                {
                                    // Each container is caught on its own, so one failed upload is
                                    // logged and the rest of the batch still goes through.
                                    try
                                    {
                                        repository.UploadData(dataContainer);
                                    }
                                    catch (Exception e)
                                    {
                                        // The failure is only traced, with its message and stack,
                                        // and the container is dropped rather than retried or
                                        // queued again.
                                        DataProcessingLog.TraceErr(
                                            "Exception occured while processing a batch of Ralvevan collected data. {0} , {1}",
                                            e.DetailedMessage(),
                                            e.StackTrace);
                                    }
                                }
                            }
                        }
                    }
                },
                VirtualSiteContext).Add(this);

            // Always zero, since the real result of the upload is not known when the data is only
            // queued.
            return 0;
        }
    }
}
