namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Data.Entity.Core;
    using System.Data.Entity.Infrastructure;
    using System.Diagnostics;
    using System.Globalization;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Repository.Exceptions.VShared;

   /// <summary>
	 /// Data collector agent base repository class
	 /// </summary>
	 public abstract class DataUploadRepository : BaseRepository, IDataUploadRepository
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the DataUploadRepository class.
        /// </summary>
        /// <param name="dbContext">the database context</param>
        protected DataUploadRepository(DatabaseContext dbContext)
            : base(dbContext)
        {
        }
        #endregion

        #region instance methods

        /// <summary>
        /// base region - processes data received from a VDA
        /// </summary>
        /// <param name="payloadData">the payload data</param>
        /// <returns>the number of items processed</returns>
        public virtual int Process(IRepositoryData payloadData)
        {
            // Returns zero so a derived repository that does not override this reports nothing
            // processed.
            return 0;
        }

        /// <summary>
        /// Lookup unresolved objects for polling.
        /// </summary>
        public virtual void LookupUnresolvedObjectsForPoll()
        {
        }

        /// <summary>
        /// base region - processes data received from a VDA and this data is persisted in database.
        /// </summary>
        /// <param name="payloadData">the payload data</param>
        /// <returns>the number of items to be process</returns>
        public int UploadData(IRepositoryData payloadData)
        {
            int retval = 0;
            // If the database is not configured yet, the data received from the VDA is discarded.
            //

            if (VirtualSiteManager.Initialized ? DatabaseContext.VirtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured)
            {
                Stopwatch stopWatch = Stopwatch.StartNew();

                try
                {
                    // Each database failure below is logged and swallowed, so retval stays 0 and
                    // SaveChanges still runs afterwards.
                    retval = this.Process(payloadData);
                }
                catch (EntityCommandExecutionException ece)
                {
                    var exeMessage = string.Format(CultureInfo.InvariantCulture, "Database access failed during data processing with command exception error.  Exception: {0}", ece.ToString());
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", exeMessage);
                }
                catch (EntityException ee)
                {
                    var exMessage = string.Format(CultureInfo.InvariantCulture, "Database access failed with entity exception error.  Exception: {0}", ee.ToString());
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}",exMessage);
                }
                catch (InvalidOperationException ioe)
                {
                    var exMessage = string.Format(CultureInfo.InvariantCulture, "Database access failed with error.  Exception: {0}", ioe.ToString());
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", exMessage);
                }
                catch (System.Transactions.TransactionInDoubtException txe)
                {
                    var exMessage = string.Format(CultureInfo.InvariantCulture, "Database transaction failed with error.  Exception: {0}", txe.ToString());
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", exMessage);
                }
                catch (DbUpdateConcurrencyException dbe)
                {
                    string exMessage = string.Format(CultureInfo.InvariantCulture, "Internal database save while processing failed with error, attempting retry.  Exception: {0}", dbe.ToString());
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("{0}", exMessage);

                    // Try to refresh the entries.  
                    //
                    foreach (DbEntityEntry entry in dbe.Entries)
                    {
                        // ClientWins reloads the stored values but keeps this context's pending
                        // changes, so the following SaveChanges tries them again.
                        this.DatabaseContext.ObjectContext.Refresh(System.Data.Entity.Core.Objects.RefreshMode.ClientWins, entry.Entity);
                    }
                }
                catch (DbUpdateException dbe)
                {
                    string exceptionStr = string.Format(CultureInfo.InvariantCulture, "Database save failed with error.  Exception: {0}", dbe.ToString());

                    foreach (DbEntityEntry entry in dbe.Entries)
                    {
                        // Marking each failed entry Unchanged drops its pending change, so the
                        // following SaveChanges does not submit it again.
                        entry.State = System.Data.Entity.EntityState.Unchanged;

                        exceptionStr += string.Format(CultureInfo.InvariantCulture, "-- Unable to update entity {0}.", entry.Entity.GetType().ToString());
                    }

                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", exceptionStr);
                }

                // Now save the changes - if this fails it is due to duplicate payload data and we need to add it to the
                // retry queue and try it again later,
                //
                try
                {
                    // The 3 is passed to SaveChanges on the base repository.
                    this.SaveChanges(3);
                }
                catch (DuplicatePrimaryKeyException)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("DataPersistenceSink: Duplicate primary key exception received, putting payload on queue for reprocessing.");

                    if (payloadData != null)
                    {
                        // The payload is re-sent as a whole, so Process will see every item in it
                        // again.
                        payloadData.SendToRepository();
                    }
                }

                // The elapsed time covers both Process and SaveChanges.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("DataPersistenceSink: Save changes complete, elapsed time for processing: {0}", stopWatch.ElapsedMilliseconds);
            }

            return retval;
        }

        /// <summary>
        /// free up resources
        /// </summary>
        /// <param name="disposing">deterministic finalization indicator</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion
    }
}
