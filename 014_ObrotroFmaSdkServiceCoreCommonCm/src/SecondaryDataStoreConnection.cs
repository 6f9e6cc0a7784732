/*
 * Keeps a non-site data store's connection string in configuration reached through the DAL
 * wrapper's DataStoreGetConfiguration and DataStoreSetConfiguration calls, keyed by data store
 * name. Each call reports failure in two ways, and both methods check a non-null ReturnRecord
 * first, then a non-Success SqlReturnCode. Only on success does Load replace the connection
 * string, and Load and Save then call Notify so ConnectionChanged fires when the value changed.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Fma.Sdk.Utilities.Service;

    public class SecondaryDataStoreConnection : DataStoreConnection
    {
        /// <summary>
        /// Protected shortcut that resolves the DAL wrapper through TypeResolver.
        /// </summary>
        protected SecondaryDataStoreConnection(string dataStore, string schemaName)
            : this(dataStore, schemaName, TypeResolver<IDalWrapper>.Instance)
        {
        }

        public SecondaryDataStoreConnection(string dataStore, string schemaName, IDalWrapper inDal)
            : base(dataStore, schemaName, inDal)
        {
        }
        
        public override bool Load()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.SecondaryDataStoreConnection.Load"))
            {
                SqlReturnCode returnCode = this.Dal.DataStoreGetConfiguration(out ReturnRecord returnValue, this.DataStore, out var newConnectionString);

                bool returnBool;
                // A returned record takes precedence over the return code, and its OtherData
                // becomes ErrorData.
                if (returnValue != null)
                {
                    this.Log.TraceErr("Failed to load connection string for {0} data store, error: {1}", this.DataStore, returnValue.ReturnValue);
                    // On failure ConnectionString is left unchanged, so a previously loaded value
                    // survives.
                    this.Status = ServiceStatus.Unknown;
                    this.ErrorData = returnValue.OtherData;
                    returnBool = false;
                }
                else if (returnCode != SqlReturnCode.Success)
                {
                    this.Log.TraceErr("Failed to load connection string for {0} data store, error: {1}", this.DataStore, returnCode);
                    this.Status = ServiceStatus.Unknown;
                    this.ErrorData = null;
                    returnBool = false;
                }
                else
                {
                    this.ConnectionString = newConnectionString;
                    // An empty configured value marks the store Unconfigured yet still counts as a
                    // successful load; a non-empty value leaves Status untouched.
                    if (string.IsNullOrEmpty(this.ConnectionString))
                    {
                        this.Status = ServiceStatus.Unconfigured;
                        this.ErrorData = null;
                    }

                    this.Notify();
                    this.Log.TraceMsg("Loaded connection string for {0} data store", this.DataStore);
                    returnBool = true;
                }

                return returnBool;
            }
        }

        public override bool Save()
        {
            using (new MethodLogger("Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.SecondaryDataStoreConnection.Save"))
            {
                this.Log.TraceMsg("Writing connection string to site database");

                // The connection string is passed as is, even when null.
                SqlReturnCode returnCode = this.Dal.DataStoreSetConfiguration(out ReturnRecord returnValue, this.DataStore, this.ConnectionString);

                bool returnBool;
                if (returnValue != null)
                {
                    this.Log.TraceErr("Failed to save connection string for {0} data store, error: {1}", this.DataStore, returnValue.ReturnValue);
                    returnBool = false;
                }
                else if (returnCode != SqlReturnCode.Success)
                {
                    this.Log.TraceErr("Failed to save connection string for {0} data store, error: {1}", this.DataStore, returnCode);
                    returnBool = false;
                }
                else
                {
                    // Save never changes Status; Notify runs only after the write succeeded.
                    this.Notify();
                    this.Log.TraceMsg("Saved connection string for {0} data store", this.DataStore);
                    returnBool = true;
                }

                return returnBool;
            }
        }
    }
}
