namespace Obrotro.Fma.Sdk.Dal
{
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

/// <summary>
/// Defines FENVAVEL SQL Transaction Provider API
/// </summary>
public interface IFenvavelTxProvider
{
    #region Public Properties

    /// <summary>
    /// The stored procedure name prefix.
    /// </summary>
    string StoredProcedureNamePrefix { get; }

    /// <summary>
    ///	The default DBO schema name.
    /// </summary>
    string SchemaName { get; }

    /// <summary>
    /// Parameter format
    /// </summary>
    string ParameterFormat { get; }

    /// <summary>
    /// Gets the object internal connectivity state.
    /// </summary>
    DALConnectivity Connectivity { get; }

    /// <summary>
    /// Gets the time spent in the in the pending failure state if any.
    /// </summary>
    TimeSpan? TimeInPendingFailure { get; }

    /// <summary>
    /// Event fired when the connectivity is changed.
    /// </summary>
    event EventHandler<DALConnectivityEventArgs> OnConnectivityChange;

    /// <summary>
    /// External Connectivity Object if available
    /// </summary>
    IConnectivityAllClear ExternalAllClear { get; set; }

    /// <summary>
    /// Connection string that is used to access FENVAVEL
    /// </summary>
    string ConnectionString { get; }

    #endregion

    #region Methods
    /// <summary>
    /// Creates a connection to the Database based on the passed in FenvavelTxOptions.
    /// </summary>
    /// <param name="txOptions"></param>
    /// <returns></returns>
    DbConnection CreateConnection(FenvavelTxOptions txOptions);
    /// <summary>
    /// Runs Transaction
    /// </summary>
    /// <param name="txName">Transaction name</param>
    /// <param name="txAction">The activity to perform</param>
    void Execute(string txName, FenvavelTxAction txAction);

    /// <summary>
    /// Runs Transaction
    /// </summary>
    /// <param name="txName">Transaction name</param>
    /// <param name="txOptions">Transaction options</param>
    /// <param name="txAction">The activity to perform</param>
    void Execute(string txName, FenvavelTxOptions txOptions, FenvavelTxAction txAction);

    /// <summary>
    /// Creates table parameter from enumerable IEnumerable of T values
    /// </summary>
    /// <typeparam name="T">Element type</typeparam>
    /// <param name="values">values</param>
    /// <param name="elementType">Element Type</param>
    /// <returns></returns>
    DbParameter MakeTableInParam<T>(IEnumerable<T> values, DbType? elementType);

    /// <summary>
    /// Creates table-valued parameter based on the input values
    /// </summary>    
    /// <param name="values">values</param>
    /// <param name="tvpType">the table type name, the actual type name to be created with the TVP will be "dbo.[tvpType]"</param>
    /// <returns>table parameter</returns>
    DbParameter MakeTableInParam(DataTable values, string tvpType);

    /// <summary>
    /// Determines the <see cref="DBErrorType"/> based on the exception encountered.
    /// </summary>
    /// <param name="ex">the exception that would be used to compute its category</param>
    /// <returns>the exception category</returns>
    DBErrorType GetExceptionCategory(Exception ex);
    #endregion
}
}
