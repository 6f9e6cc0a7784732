using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Threading;

using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Dal {
  /// <summary>
  /// One unit of database work. The connection and the transaction are opened lazily by the first
  /// command builder, and Dispose releases both and gives back the DalContext read lock taken at
  /// that point.
  /// </summary>
  public sealed class FenvavelTx : IDisposable {
    readonly IFenvavelTxProvider _txProvider;
    readonly string _txName;
    readonly FenvavelTxOptions _txOptions;

    readonly DalContext _dalContext;
    readonly string _spNamePrefix;
    readonly string _paramFormat;

    readonly IFmaLog _log;
    readonly IFmaLog _splunkLog;

    DbConnection _dbConn;
    DbTransaction _dbTx;
    bool _inDbAccess;

    public string ConnectionString { get { return _txProvider.ConnectionString; } }
    public string DataSource { get { return _dbConn?.DataSource; } }

    internal FenvavelTx(string txName, FenvavelTxOptions txOptions, IFenvavelTxProvider txProvider, DalContext dalContext, IFmaLog log, IFmaLog splunkLog) {
      _txName = txName;
      _txOptions = txOptions;
      _txProvider = txProvider;
      _dalContext = dalContext;
      _log = log;
      _splunkLog = splunkLog;

      _spNamePrefix = txProvider.StoredProcedureNamePrefix;
      _paramFormat = txProvider.ParameterFormat;
    }

    /// <summary>
    /// True only when every flag in txOption is set, so for a combined mask such as A|B both A and
    /// B must be present.
    /// </summary>
    public bool IsSet(FenvavelTxOptions txOption) {
      return (_txOptions & txOption) == txOption;
    }

    /// <summary>
    /// The spName argument is prefixed with the provider's stored-procedure prefix, so callers pass
    /// the bare name.
    /// </summary>
    public DbCommand GetStoredProcedure(string spName) {
      GetDBConnection();
      DbCommand cmd = _dbConn.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = _spNamePrefix + spName;
      // This is null when the instance was created with NoTransaction, and the command then runs
      // outside any transaction.
      cmd.Transaction = _dbTx;
      return cmd;
    }

    /// <summary>
    /// Get the Database Command to execute the SQL query.
    /// </summary>
    /// <param name="query">The SQL query to run.</param>
    /// <param name="commandTimeout">The command timeout to set
    /// (in seconds). If null, defaults to DbCommand.CommandTimeout.
    /// Must be a positive value.</param>
    /// <returns>A DbCommand with the query on this instance's DB
    /// transaction.</returns>
    /// <exception cref="ArgumentOutOfRangeException">If
    /// <paramref name="commandTimeout"/> is invalid.</exception>
    public DbCommand GetSqlCommand(string query, int? commandTimeout = default) {
      // A null timeout compares false here and falls through to the command default. Zero or any
      // negative value is rejected before a connection is opened.
      if (commandTimeout < 1) {
        throw new ArgumentOutOfRangeException(
            nameof(commandTimeout),
            "GetSqlCommand: Invalid command timeout: " + commandTimeout);
      }

      GetDBConnection();
      DbCommand cmd = _dbConn.CreateCommand();
      cmd.CommandType = CommandType.Text;
      cmd.CommandText = query;
      cmd.Transaction = _dbTx;

      if (commandTimeout != null) {
        cmd.CommandTimeout = (int)commandTimeout;
      }

      return cmd;
    }

    /// <summary>
    /// The first call enters the DalContext read lock, which can block while access is suspended.
    /// Later calls reuse the same connection and transaction.
    /// </summary>
    void GetDBConnection() {
      if (_dbConn != null) {
        return;
      }

      // The lock is taken before the connection is created, so a suspension can never see a
      // connection that was opened without it.
      BeginDBAccess();
      _dbConn = _txProvider.CreateConnection(_txOptions);
      if (!IsSet(FenvavelTxOptions.NoTransaction)) {
        _dbTx = _dbConn.BeginTransaction();
      }
    }

    public void ExecuteRetVoid(DbCommand sp) {
      // The last flag passed to the timer tells it whether the command is running without a
      // transaction.
      PerfMon.TimeAction(_txName, () => sp.ExecuteNonQuery(), _dbTx == null, _log, _splunkLog);
    }

    public int ExecuteRetInt(DbCommand sp) {
      // The return-value parameter must be added before execution because the provider fills it
      // only during ExecuteNonQuery.
      var retValue = AddReturnValueParam(sp);

      PerfMon.TimeAction(_txName, () => sp.ExecuteNonQuery(), _dbTx == null, _log, _splunkLog);
      // The cast throws if the procedure produced no integer return value.
      return (int)retValue.Value;
    }

    public bool ExecuteRetBool(DbCommand sp) {
      return ExecuteRetInt(sp) != 0;
    }

    public DbDataReader ExecuteQuery(DbCommand sp, CommandBehavior cb, bool isSdkGet = false) {
      return PerfMon.TimeAction(_txName, isSdkGet, () => sp.ExecuteReader(cb), _dbTx == null, _log, _splunkLog);
    }

    /// <summary>
    /// The return value is filled only after the reader has been consumed and closed, not when this
    /// method returns.
    /// </summary>
    public DbDataReader ExecuteQuery(DbCommand sp, CommandBehavior cb, out DbParameter retValue) {
      retValue = AddReturnValueParam(sp);
      return PerfMon.TimeAction(_txName, false, () => sp.ExecuteReader(cb), _dbTx == null, _log, _splunkLog);
    }

    public int ExecuteScalarInt(DbCommand cmd, bool isSdkGet = false) {
      // The cast throws when the query returns no rows, because ExecuteScalar then yields null,
      // and it also throws when the first column is not an int.
      return PerfMon.TimeAction(_txName, isSdkGet, () => (int)cmd.ExecuteScalar(), _dbTx == null, _log, _splunkLog);
    }

    public void Commit() {
      if (_dbTx == null) {
        return;
      }

      // NoCommit is read per thread, so the policy applies only to transactions committed on the
      // thread that set it.
      if (!DALRuntime.NoCommit) {
        PerfMon.TimeAction(_txName, _dbTx.Commit, _log, _splunkLog);
        Discard(_dbTx);
        _dbTx = null;
        return;
      }

      _log.TraceMsg("Warning: Rollback transaction {0} (policy is NoCommit)", _txName);
      // Under NoCommit a commit turns into a rollback, so the caller sees success while nothing
      // persists.
      Rollback();
    }

    public void Rollback() {
      if (_dbTx == null) {
        return;
      }

      // Rollback failures are logged and swallowed so that cleanup always proceeds. The
      // transaction is discarded in every case.
      try {
        PerfMon.TimeAction(_txName, _dbTx.Rollback, _log, _splunkLog);
      }
      catch (System.Threading.ThreadAbortException) {
        // don't consume and ignore a thread abort exception
      }
      catch (Exception ex) {
        _log.TraceErr("ERROR: Transaction {0} rollback failed: {1}", _txName, ex);
      }
      finally {
        Discard(_dbTx);
        _dbTx = null;
      }
    }

    void BeginDBAccess() {
      _dalContext.BeginDBAccess();
      _inDbAccess = true;
    }

    /// <summary>
    /// The flag makes this call idempotent, so the read lock is released only if it was taken and
    /// never more than once.
    /// </summary>
    void EndDBAccess() {
      if (_inDbAccess) {
        _dalContext.EndDBAccess();
        _inDbAccess = false;
      }
    }

    /// <summary>
    /// The transaction is disposed before its connection. An uncommitted transaction is rolled back
    /// by disposal.
    /// </summary>
    public void Dispose() {
      Discard(_dbTx);
      _dbTx = null;

      Discard(_dbConn);
      _dbConn = null;

      EndDBAccess();
    }

    /// <summary>
    /// Disposal errors are logged rather than thrown, so one failure does not prevent the remaining
    /// cleanup steps.
    /// </summary>
    void Discard(IDisposable o) {
      try {
        if (o != null) {
          o.Dispose();
        }
      }
      catch (System.Threading.ThreadAbortException) {
        // don't consume and ignore a thread abort exception
      }
      catch (Exception err) {
        _log.TraceErr("ERROR: {0}: Disposing '{1}' failed: {2}", _txName, o, err);
      }
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, byte val) {
      return AddInParam(cmd, paramName, DbType.Byte, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, byte? val) {
      return AddInParam(cmd, paramName, DbType.Byte, val.HasValue ? val.Value : DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, short val) {
      return AddInParam(cmd, paramName, DbType.Int16, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, short? val) {
      return AddInParam(cmd, paramName, DbType.Int16, val.HasValue ? val.Value : DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, int val) {
      return AddInParam(cmd, paramName, DbType.Int32, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, int? val) {
      return AddInParam(cmd, paramName, DbType.Int32, val.HasValue ? val.Value : DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, long val) {
      return AddInParam(cmd, paramName, DbType.Int64, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, long? val) {
      return AddInParam(cmd, paramName, DbType.Int64, val.HasValue ? val.Value : DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, bool val) {
      return AddInParam(cmd, paramName, DbType.Boolean, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, bool? val) {
      return AddInParam(cmd, paramName, DbType.Boolean, val.HasValue ? val.Value : DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, Guid val) {
      return AddInParam(cmd, paramName, DbType.Guid, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, Guid? val) {
      return AddInParam(cmd, paramName, DbType.Guid, val.HasValue ? val.Value : DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, string val) {
      return AddInParam(cmd, paramName, DbType.String, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, DateTime? val) {
      var value = val.HasValue ? val.Value : (object)DBNull.Value;
      return AddInParam(cmd, paramName, DbType.DateTime, value);
    }

    public DbParameter AddInParam(DbCommand cmd, string name, double val) {
      return AddInParam(cmd, name, DbType.Double, val);
    }

    public DbParameter AddInParam(DbCommand cmd, string name, double? val) {
      var value = val.HasValue ? val.Value : (object)DBNull.Value;
      return AddInParam(cmd, name, DbType.Double, value);
    }

    // This is a work-around for the Dell Binary SQL provider as it fails if an XML-type parameter is invalid
    //  - i.e. if 's' contains an unexpected character. This method constructs the full XML from individual items
    //  - items must be convertible to strings using normal string.ToString behaviour
    public DbParameter AddXmlInParam(DbCommand cmd, string paramName, IEnumerable items) {
      // For example, items 3 and 7 yield <Items><I>3</I><I>7</I></Items>. A null or empty sequence
      // yields <Items></Items>.
      StringBuilder xml = new StringBuilder();
      xml.Append("<Items>");
      if (items != null) {
        foreach (var item in items) {
          // Values are not XML-escaped, so a value containing < or & makes the document invalid.
          string val = Convert.ToString(item, CultureInfo.InvariantCulture); // must produce SQL Xml type
          xml.Append("<I>");
          xml.Append(val);
          xml.Append("</I>");
        }
      }
      xml.Append("</Items>");
      return AddInParam(cmd, paramName, DbType.Xml, xml.ToString());
    }

    /// <summary>
    /// Adds a table-value parameter with the specified values as
    /// input to a stored procedure.
    /// </summary>
    /// <param name="cmd">The <see cref="DbCommand"/> to add the
    /// parameter to.</param>
    /// <param name="paramName">The parameter name.</param>
    /// <param name="elementType">The element type of the table-valued
    /// parameter.</param>
    /// <param name="values">The values for the TVP.</param>
    /// <returns>A <see cref="DbParameter"/> representing the
    /// input-parameter, or null if the provider for the underlying
    /// data store does not support table-valued parameters.</returns>
    public DbParameter AddTableInParam<T>(
        DbCommand cmd,
        string paramName,
        DbType? elementType,
        IEnumerable<T> values) {
      // The provider may return null, in which case nothing is added to cmd and the caller
      // receives null.
      var p = _txProvider.MakeTableInParam(values, elementType);
      if (p != null) {
        p.ParameterName = Util.Format(_paramFormat, paramName);
        p.Direction = ParameterDirection.Input;
        cmd.Parameters.Add(p);
      }
      return p;
    }

    /// <summary>
    /// Adds a table-value parameter with the values specified in a
    /// <see cref="DataTable"/> as input to a stored procedure.
    /// </summary>
    /// <param name="cmd">The <see cref="DbCommand"/> to add the
    /// parameter to.</param>
    /// <param name="paramName">The parameter name.</param>
    /// <param name="tvpType">The name of the underlying
    /// user-defined table type; this is ignored if the provider
    /// does not support user-defined table types (it is static
    /// schema info for the underlying data store).</param>
    /// <param name="values">A <see cref="DataTable"/> with the
    /// values for the TVP.</param>
    /// <returns>A <see cref="DbParameter"/> representing the
    /// input-parameter, or null if the provider for the underlying
    /// data store does not support table-valued parameters.</returns>
    public DbParameter AddTableInParam(
        DbCommand cmd,
        string paramName,
        string tvpType,
        DataTable values) {
      var p = _txProvider.MakeTableInParam(values, tvpType);
      if (p != null) {
        p.ParameterName = Util.Format(_paramFormat, paramName);
        p.Direction = ParameterDirection.Input;
        cmd.Parameters.Add(p);
      }
      return p;
    }

    //HACK  As Oracle doesn't support a Blob parameter type, we need to create this binary-specific overload
    public DbParameter AddInParam(DbCommand cmd, string paramName, byte[] val) {
      if (val != null) {
        // The size is set to the array length. This overload also leaves Direction at its default
        // of Input.
        return AddInParam(cmd, paramName, DbType.Binary, val.Length, val);
      }
      else {
        return AddNullInParam(cmd, paramName, DbType.Binary);
      }
    }

    public DbParameter AddNullInParam(DbCommand cmd, string paramName, DbType dbType) {
      return AddInParam(cmd, paramName, dbType, DBNull.Value);
    }

    public DbParameter AddInParam(DbCommand cmd, string paramName, DbType dbType, object val) {
      DbParameter p = cmd.CreateParameter();
      p.ParameterName = Util.Format(_paramFormat, paramName);
      p.Direction = ParameterDirection.Input;
      p.DbType = dbType;
      // A null value is sent as DBNull, meaning SQL NULL, rather than being left unset.
      p.Value = val ?? DBNull.Value;
      cmd.Parameters.Add(p);
      return p;
    }

    public DbParameter AddOutParam(DbCommand cmd, string paramName, DbType dbType) {
      DbParameter p = cmd.CreateParameter();
      p.ParameterName = Util.Format(_paramFormat, paramName);
      p.Direction = ParameterDirection.Output;
      p.DbType = dbType;
      cmd.Parameters.Add(p);
      return p;
    }

    public DbParameter AddOutParam(DbCommand cmd, string paramName, DbType dbType, int size) {
      DbParameter p = cmd.CreateParameter();
      p.ParameterName = Util.Format(_paramFormat, paramName);
      p.Direction = ParameterDirection.Output;
      p.DbType = dbType;
      p.Size = size;
      cmd.Parameters.Add(p);
      return p;
    }

    DbParameter AddInParam(DbCommand cmd, string paramName, DbType dbType, int size, object val) {
      DbParameter p = cmd.CreateParameter();
      p.ParameterName = Util.Format(_paramFormat, paramName);
      p.DbType = dbType;
      p.Size = size;
      p.Value = val;
      cmd.Parameters.Add(p);
      return p;
    }

    public DbParameter AddInParam(DbCommand cmd, IDataParameter p) {
      // A non-string XML value must be enumerable, otherwise the cast throws. A string value is
      // passed through unchanged, and a DBNull value is sent as SQL NULL.
      if (p.DbType == System.Data.DbType.Xml && !(p.Value is string) && !(p.Value is DBNull)) {
        // HACK: As a work-around to the Dell SQL issues, create the XML parameter explicitly using strong types
        return AddXmlInParam(cmd, p.ParameterName, (IEnumerable)p.Value);
      }
      else if (p.DbType == System.Data.DbType.Binary && p.Value is byte[]) {
        // HACK: As a work-around to the Oracle blob issues, create the Binary parameter explicitly using strong types
        return AddInParam(cmd, p.ParameterName, (byte[])p.Value);
      }
      else {
        return AddInParam(cmd, p.ParameterName, p.DbType, p.Value);
      }
    }

    public void AddInParams(DbCommand cmd, IEnumerable<IDataParameter> parameters) {
      foreach (var p in parameters) {
        AddInParam(cmd, p);
      }
    }

    DbParameter AddReturnValueParam(DbCommand cmd) {
      DbParameter p = cmd.CreateParameter();
      // The name goes through the same parameter format as the other parameters.
      p.ParameterName = Util.Format(_paramFormat, "RETURN_VALUE");
      p.Direction = ParameterDirection.ReturnValue;
      p.DbType = DbType.Int32;
      cmd.Parameters.Add(p);
      return p;
    }
  }
}
