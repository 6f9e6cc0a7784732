namespace Obrotro.Monitor.Repository.VShared
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Core;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Validation;
    using System.Globalization;
    using System.Linq;
    using System.Transactions;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Common.Extensions;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Repository.Exceptions.VShared;

    /// <summary>
    /// Unit of work over one DatabaseContext (of the root, V1 or V2 schema; each names its own BaseRepository
    /// over this one). The repository owns the context: Dispose disposes it
    /// and sets the property to null, so no member may be called afterwards.
    /// </summary>
    public class BaseRepository<TContext> : IRepository, IDisposable where TContext : DbContext
    {
        private bool _disposed;
        /// <summary>
        /// Field instead of a local so the finally block can count down across the recursive retry
        /// calls.
        /// </summary>
        private int _retryCount;
        public BaseRepository(TContext dbContext)
        {
            DatabaseContext = dbContext;
        }

        public TContext DatabaseContext { get; private set; }

        /// <summary>
        /// Commits all changes made in a unit of work to the database.
        /// </summary>
        /// <returns>Number of entities that were affected</returns>
        public int SaveChanges()
        {      
            // Zero retries: any failure is logged and swallowed here, and the method returns 0.
            return SaveChanges(0);
        }

        /// <summary>
        /// Commits all changes made in a unit of work to the database.
        /// </summary>
        /// <returns>Number of entities that were affected</returns>
        public int SaveChanges(int retryCount)
        {
            int retVal = 0;
            bool retry = false;      // Retry the method when true
            // Each recursive call overwrites this with the already decremented value, so a save
            // made with retryCount 3 runs at most four times in total.
            _retryCount = retryCount;
            
            try
            {                
                // With no context (for example after Dispose) nothing is saved and 0 is returned.
                if (DatabaseContext != null)
                {
                    // ReadCommitted is set explicitly because a TransactionScope defaults to
                    // Serializable. Complete is only reached if SaveChanges did not throw, so a
                    // failure rolls the scope back.
                    using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted}))
                    {
                        // note: Default transaction level for scopes is serializable, load index updates were causing a lot of deadlocks, this should prevent them until we figure out a better plan
                        retVal = DatabaseContext.SaveChanges();
                        scope.Complete();
                    }
                }
            }
            catch (EntityCommandExecutionException ece)
            {
                string errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                                        "Database save failed with command exception error.  Exception: {0}",
                                        ece.ToString());

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", errorMessage);
                // Command execution failures are not retried, only logged.
                retry = false;
            }
            catch (EntityException ee)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Database save failed with entity exception error. Exception: {0}", ee.ToString());
                // Short pause before the retry that the finally block runs.
                System.Threading.Thread.Sleep(500);
                retry = true;
            }
            catch (DbEntityValidationException dbException)
            {
                foreach (var validationResult in dbException.EntityValidationErrors)
                {
                    // Added entries keep their state so the inserts are attempted again on retry.
                    // Other invalid entries are reset to Unchanged so the retry does not resend
                    // them.
                    if (validationResult.Entry.State != EntityState.Added)
                    {
                        validationResult.Entry.State = EntityState.Unchanged;
                    }
                    foreach (var error in validationResult.ValidationErrors)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Database save failed with validation error.  Property: {0} Error: {1}", error.PropertyName, error.ErrorMessage);
                    }
                }
                retry = true;
            }
            catch (DbUpdateConcurrencyException concurrencyException)
            {
                string errorMessage = string.Format(
                            CultureInfo.InvariantCulture,
                                                "Database save failed with concurrency exception. Exception: {0}",
                                                concurrencyException.ToString());

                // Overwrites each entry's original values with the current database values, so the
                // retry no longer conflicts on those rows. GetDatabaseValues issues one query per
                // entry.
                foreach (var entry in concurrencyException.Entries)
                {
                    errorMessage += string.Format(CultureInfo.InvariantCulture,
                                                "Refreshing entity from the context due to concurrency exception {0}.",
                                                entry.Entity.GetType().ToString());
                    // try ignoring the update and continue
                    entry.OriginalValues.SetValues(entry.GetDatabaseValues());
                }

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", errorMessage);
                retry = true;
            }
            catch (OptimisticConcurrencyException ocExceptoin)
            {
                string errorMessage = string.Format(
                            CultureInfo.InvariantCulture,
                                                "Database save failed with optimistic concurrency exception, retrying entire set of events. Exception: {0}",
                                                ocExceptoin.ToString());

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", errorMessage);
                // Not retried. DuplicatePrimaryKeyException is the signal callers receive to
                // reprocess the whole set of events, and the finally block still runs before it
                // propagates.
                throw new DuplicatePrimaryKeyException();
            }
            catch (DbUpdateException dbException)
            {
                string errorMessage = string.Format(
                        CultureInfo.InvariantCulture,
                                            "Database save failed with db update exception error.  Exception: {0}",
                                            dbException.ToString());
                
                foreach (var entry in dbException.Entries)
                {
                    // Failed entries are set to Unchanged, so a retry does not resend them. That
                    // makes the retry save only the changes that are still pending.
                    entry.State = EntityState.Unchanged;
                    errorMessage += string.Format(CultureInfo.InvariantCulture,
                                                "-- Unable to update entity {0}.",
                                                entry.Entity.GetType().ToString());
                }

                UpdateException updateException = dbException.InnerException as UpdateException;
                if (updateException != null)
                {
                    var sqlException = updateException.InnerException as System.Data.SqlClient.SqlException;
                    // SQL Server error 2627 is a unique or primary key constraint violation, which
                    // is escalated instead of retried.
                    if (sqlException != null && sqlException.Number == 2627)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg(
                            "Duplicate primary key detected - reprocessing set of events.");
                        throw new DuplicatePrimaryKeyException();
                    }
                }


                if (dbException.InnerException is OptimisticConcurrencyException)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg(
                        "OptimisticConcurrencyException detected within the update exception handler.  Reprocessing set of events.");
                    throw new DuplicatePrimaryKeyException();
                }

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", errorMessage);
                retry = true;
            }
            finally
            {
                // Retry
                if ((_retryCount > 0) & retry)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("BaseRepository - Retrying save changes. Retry count: {0}", _retryCount.ToString(CultureInfo.InvariantCulture));
                    _retryCount--;
                    this.SaveChanges(_retryCount);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets a single instance from the database by its primary key
        /// </summary>
        /// <typeparam name="T">Entity type to retrieve</typeparam>
        /// <param name="id">Primary Key value of the record to retrieve</param>
        public T GetById<T>(object id) where T : class
        {
            // Find checks entities already tracked by the context before querying the database. It
            // returns null when nothing matches.
            return DatabaseContext.Set<T>().Find(id);
        }

        /// <summary>
        /// Marks the specified instance as modified.
        /// </summary>
        public void Save(object instance)
        {
            // Marks every property modified, so the next save writes the whole row, not only the
            // changed columns.
            DatabaseContext.Entry(instance).State = EntityState.Modified;
        }

        /// <summary>
        ///  Gets a queryable collection of a type of entity
        /// </summary>
        public IQueryable<T> GetAll<T>() where T : class
        {
            // Deferred query: it executes on enumeration and needs the context to be undisposed at
            // that point.
            return DatabaseContext.Set<T>().AsQueryable();
        }

        /// <summary>
        ///  Gets a list collection of a type of entity
        /// </summary>
        public IList<T> GetAllList<T>() where T : class
        {
            return GetAll<T>().ToList();
        }

        /// <summary>
        /// Deletes the specified object
        /// </summary>
        public void Delete<T>(T instance) where T : class
        {
            DatabaseContext.Set<T>().Remove(instance);
        }

        /// <summary>
        /// Deletes the rows from the table.
        /// </summary>
        /// <typeparam name="TIdType">The type of the id type.</typeparam>
        /// <param name="instanceIds">The instance ids.</param>
        public void BulkDelete<T, TIdType>(IEnumerable<TIdType> instanceIds) where T : class
        {
            // Count() enumerates the sequence once here and ToArray enumerates it again, so a
            // lazily produced sequence is evaluated twice. Empty input issues no SQL.
            if (instanceIds.Count() > 0)
            {
                // Caps each DELETE at 2000 parameters, below SQL Server's limit of 2100 per
                // command. For example, 4500 ids run as three commands of 2000, 2000 and 500.
                const int maxParametersPerCommand = 2000;
                object[] ids = instanceIds.Cast<object>().ToArray();
                for (int offset = 0; offset < ids.Length; offset += maxParametersPerCommand)
                {
                    object[] batch = ids.Skip(offset).Take(maxParametersPerCommand).ToArray();
                    // Only table and key names are formatted into the text. Id values go in as
                    // positional parameters @p0..@pN, numbered from zero in each batch.
                    string sqlString = string.Format(CultureInfo.InvariantCulture,
                        "DELETE FROM {0} where {2} in ({1})",
                        this.DatabaseContext.GetTableName<T>(),
                        StringHelper.Join(",", batch.Select((id, index) => (object)("@p" + index.ToString(CultureInfo.InvariantCulture)))),
                        this.DatabaseContext.GetKeyName<T>());

                    // Runs directly against the database, outside change tracking and outside any
                    // TransactionScope opened by this class. Entities already loaded are not
                    // updated to reflect the delete.
                    this.DatabaseContext.Database.ExecuteSqlCommand(sqlString, batch);
                }
            }
        }

        /// <summary>
        /// Update the state of an entity so that it is recognized by the database
        /// </summary>
        /// <param name="instance">Entity to add</param>
        public void Add(object instance)
        {
            if (instance != null)
            {
                DatabaseContext.Set(instance.GetType()).Add(instance);
            }
        }

        /// <summary>
        /// Adds the detached.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public void AddDetached(object instance)
        {
            if (instance != null)
            {
                // Attach and then set state. Attach alone would leave the entity Unchanged, and
                // the state change makes the next save INSERT the entity graph root.
                DatabaseContext.Set(instance.GetType()).Attach(instance);
                DatabaseContext.Entry(instance).State = EntityState.Added;
            }
        }

        /// <summary>
        /// Updates the detached.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public void UpdateDetached(object instance)
        {
            if (instance != null)
            {
                DatabaseContext.Set(instance.GetType()).Attach(instance);
                DatabaseContext.Entry(instance).State = EntityState.Modified;
            }
        }

        /// <summary>
        /// Dispose the database context.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer only calls Dispose(false), which releases nothing, so suppressing it
            // just avoids that extra pass.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The context is managed, so it is only touched when called from Dispose and never
                // from the finalizer.
                if (disposing)
                {
                    if (DatabaseContext != null)
                    {
                        DatabaseContext.Dispose();
                        DatabaseContext = null;
                    }
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalises an instance of the <see cref="BaseRepository"/> class. 
        /// </summary>
        ~BaseRepository()
        {
            Dispose(false);
        }

    }
}
