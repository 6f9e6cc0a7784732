using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;
using System.Security;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Dal
{
    /// <summary>
    /// SQL Server implementation of the provider. It handles connection setup, error
    /// classification, retry decisions and table-valued parameters.
    /// </summary>
    internal sealed class SqlTxProvider : BaseTxProvider
    {
        /// <summary>
        /// These constants are the State values the application raises with user-defined error
        /// 50000. GetExceptionCategory and CanRetryAfterException both branch on them.
        /// </summary>
        private const int SqlUDERethrownException = 1;
        private const int SqlUDENoOpenTransaction = 2;
        private const int SqlUDERetryTransaction = 3;
        private const int SqlUDEDuplicateRecordException = 5;

        private readonly string _connectionString;
        private readonly string _connectionStringReadOnly;
        private readonly SqlCredential _sqlCredentials;

        public SqlTxProvider(DALConnection conn, string spNamePrefix, DalContext dalContext, IFmaLog log)
            : base("SqlClient", ValidateConnectionString(conn, out var connectionString, out var connectionStringReadOnly, out var sqlCredentials),
                   spNamePrefix, "@{0}", dalContext, log)
        {
            _connectionString = connectionString;
            _connectionStringReadOnly = connectionStringReadOnly;
            _sqlCredentials = sqlCredentials;
        }

        private protected override void Open(DbConnection conn, bool readOnly)
        {
            // The credentials were removed from both connection strings in
            // ValidateConnectionString. When SQL authentication is used, they are supplied only
            // through the SqlCredential.
            conn.ConnectionString = (readOnly ? _connectionStringReadOnly : _connectionString);
            if (_sqlCredentials != null)
            {
                ((SqlConnection) conn).Credential = _sqlCredentials;
            }

            try
            {
                conn.Open();
            }
            catch (InvalidOperationException ex)
            {
                // Only an InvalidOperationException on a still-closed connection is treated as a
                // pool timeout. Anything else is rethrown unchanged.
                if (conn.State != ConnectionState.Closed)
                {
                    throw;
                }

                // In .NET 4.6.1, SqlConnection::Open()  throws InvalidOperationException on a connection pool
                // timeout instead of SqlException (github.com/dotnet/corefx/issues/755)
                throw new SqlPoolTimeoutException(ex);
            }
        }

        public override DBErrorType GetExceptionCategory(Exception ex)
        {
            // unwrap DALException that may have been introduced in an outer layer
            if (ex is DALException)
            {
                // Only one level of wrapping is removed. If the DALException has no inner
                // exception, ex becomes null and the method returns Other.
                ex = ex.InnerException;
            }

            SqlException sqlEx = ex as SqlException;

            if (sqlEx == null)
            {
                // In .NET 4.6.1, SqlConnection::Open()  throws InvalidOperationException on a connection pool
                // timeout instead of SqlException (github.com/dotnet/corefx/issues/755)
                if (ex is SqlPoolTimeoutException)
                {
                    return DBErrorType.ConnectionFailed;
                }

                return DBErrorType.Other;
            }

            // first check for *any* error type that can result from connectivity problems
            if (ConnectivityErrors.Contains(sqlEx.Number))
            {
                return DBErrorType.ConnectionFailed;
            }

            switch (sqlEx.Number)
            {
                case (int) SqlError.UntrustedDomainLogin:
                case (int) SqlError.LoginFailed:
                    return DBErrorType.AuthenticationFailed;

                case (int) SqlError.CannotOpenDatabase:
                    return DBErrorType.DatabaseNotFound;

                case (int) SqlError.ProcedureNotFound:
                    return DBErrorType.ProcedureNotFound;

                case (int) SqlError.PermissionDenied:
                    return DBErrorType.PermissionDenied;

                case (int) SqlError.ConstraintViolation:
                    return DBErrorType.ConstraintViolation;

                case (int) SqlError.DuplicatePrimaryKey:
                case (int) SqlError.DuplicateIndexKey:
                    return DBErrorType.DuplicateRecord;

                case (int) SqlError.UserDefinedError:
                    // app-defined UDEs are handled in method CanRetryAfterException below
                    if (sqlEx.State == SqlUDEDuplicateRecordException)
                    {
                        return DBErrorType.DuplicateRecord;
                    }
                    break;
            }

            return DBErrorType.GeneralDatabaseError;
        }

        /// <summary>
        /// Returns null for a null or empty sequence, so callers must handle a missing parameter.
        /// The SQL type name is the schema prefix plus the wrapper's TypeName.
        /// </summary>
        public override DbParameter MakeTableInParam<T>(IEnumerable<T> values, DbType? elementType)
        {
            if (values == null || !values.Any())
            {
                return null;
            }

            SqlParameter param = new SqlParameter {SqlDbType = SqlDbType.Structured};

            if (typeof(T) == typeof(SecurityIdentifier))
            {
                var typedTvp = new SidTvp(values as IEnumerable<SecurityIdentifier>, elementType);
                param.Value = typedTvp;
                // The "as" cast cannot yield null here because T was just matched exactly.
                param.TypeName = this.SchemaName + typedTvp.TypeName;
            }
            else if (typeof(T) == typeof(Guid))
            {
                var typedTvp = new GuidTvp(values as IEnumerable<Guid>, elementType);
                param.Value = typedTvp;
                param.TypeName = this.SchemaName + typedTvp.TypeName;
            }
            else if (typeof (T) == typeof (string))
            {
                var typedTvp = new StringTvp(values as IEnumerable<string>, elementType);
                param.Value = typedTvp;
                param.TypeName = this.SchemaName + typedTvp.TypeName;
            }
            else if (typeof (T) == typeof (Int32))
            {
                var typedTvp = new Uid32Tvp(values as IEnumerable<Int32>, elementType);
                param.Value = typedTvp;
                param.TypeName = this.SchemaName + typedTvp.TypeName;
            }
            else if (typeof(T) == typeof(Int64))
            {
                var typedTvp = new Uid64Tvp(values as IEnumerable<Int64>, elementType);
                param.Value = typedTvp;
                param.TypeName = this.SchemaName + typedTvp.TypeName;
            }
            else
            {
                throw new NotImplementedException("SqlTxProvider::MakeTableInParam(): Unsupported list type supplied: " + typeof(T));
            }
            
            return param;
        }

        public override DbParameter MakeTableInParam(DataTable values, string tvpType)
        {
            // The SQL table type name is built as schema + tvpType + "Tvp". The DataTable columns
            // must match that type.
            return new SqlParameter
            {
                SqlDbType = SqlDbType.Structured,
                Value = values,
                TypeName = this.SchemaName + tvpType + "Tvp"
            };
        }

        /// <summary>
        /// Non-database exceptions are never retried. Other database errors are retried unless
        /// listed in NoRetryAfterErrors or refused by their user-defined state.
        /// </summary>
        protected override bool CanRetryAfterException(FenvavelTx fenvavelTx, Exception ex)
        {
            if (!(ex is DbException))
            {
                return false;
            }

            SqlException sqlException = ex as SqlException;

            if (sqlException != null)
            {
                if (NoRetryAfterErrors.Contains(sqlException.Number))
                {
                    return false;
                }

                if (sqlException.Number == (int) SqlError.UserDefinedError)
                {
                    // handle application-defined SQL UDEs

                    switch (sqlException.State)
                    {
                        case SqlUDERethrownException:
                            return true;

                        case SqlUDENoOpenTransaction:
                            return false;

                        case SqlUDERetryTransaction:
                            return true;

                        // GetExceptionCategory already classifies this state as DuplicateRecord,
                        // so reaching this point is logged as unexpected.
                        case SqlUDEDuplicateRecordException:
                            // should already be caught in GetExceptionCategory()
                            _log.TraceErr("ERROR: CanRetryAfterException(): unexpected UDE({0})", sqlException.State);
                            return false;
                    }
                }
            }

            // This is also reached for a user-defined error whose State is not one of the known
            // values, so that error is retried.
            return true;
        }

        protected override string GetExceptionDetails(Exception ex)
        {
            SqlException sqlEx = ex as SqlException;

            if (sqlEx != null)
            {
                return Util.Format("Error {0}: {1}", sqlEx.Number, ex.Message);
            }

            return ex.Message;
        }

        /// <summary>
        /// Normalises the connection string, names the pool, splits out SQL credentials and derives
        /// a read-only variant. Any failure is wrapped, with the connection string, in
        /// DALInvalidConnectionStringException.
        /// </summary>
        private static DALConnection ValidateConnectionString(DALConnection conn, out string connectionString,
                                                              out string connectionStringReadOnly,
                                                              out SqlCredential sqlCredentials)
        {
            try
            {
                SqlConnectionStringBuilder csb =
                    new SqlConnectionStringBuilder(conn.ConnectionString);

                // if connection not named, default to Obrotro pool
                string appName = csb.ApplicationName;
                // The first value is what SqlClient reports when no application name was given.
                // Either case gets a Obrotro-prefixed name, such as "Obrotro:Name".
                if (appName == ".Net SqlClient Data Provider" || string.IsNullOrEmpty(appName))
                {
                    appName = conn.Name;

                    if (!string.IsNullOrEmpty(appName))
                    {
                        appName = "Obrotro:" + appName;
                    }
                    else
                    {
                        appName = "Obrotro";
                    }

                    csb.ApplicationName = appName;
                }

                // The named connection string is written back to the caller's DALConnection before
                // the credentials are removed.
                conn.ConnectionString = csb.ConnectionString;

                sqlCredentials = null;

                if (!csb.IntegratedSecurity)
                {
                    // using SQL authentication

                    if (!conn.AllowSqlAuthentication)
                    {
                        // SQL logins are refused unless the connection allows them. Integrated
                        // security needs no credential.
                        throw new ArgumentException("Use of SQL Authentication not supported");
                    }

                    sqlCredentials = MakeSqlCredentials(csb);
                }


                // The credentials are removed so the stored strings hold no password. The user and
                // password travel only in the SqlCredential, and SqlClient does not accept both
                // forms together.
                csb.Remove("User ID");
                csb.Remove("Password");
                connectionString = csb.ConnectionString;

                // Read-only intent is set only when no failover partner is configured. With a
                // partner, the read-only string equals the read-write one.
                if (string.IsNullOrEmpty(csb.FailoverPartner))
                {
                    csb.ApplicationIntent = ApplicationIntent.ReadOnly;
                }

                connectionStringReadOnly = csb.ConnectionString;

                return conn;
            }
            catch (Exception ex)
            {
                throw new DALInvalidConnectionStringException(conn.ConnectionString, ex);
            }
        }

        private static SqlCredential MakeSqlCredentials(SqlConnectionStringBuilder csb)
        {
            string userID = csb.UserID ?? string.Empty;
            // The password is copied character by character into a read-only SecureString, which
            // SqlCredential requires. A missing user ID or password becomes empty.
            SecureString password = new SecureString();

            if (csb.Password != null)
            {
                foreach (char ch in csb.Password)
                {
                    password.AppendChar(ch);
                }
            }

            password.MakeReadOnly();

            return new SqlCredential(userID, password);
        }

        /// <summary>
        /// These Microsoft SQL Client error codes should never result in a retry
        /// </summary>
        private static readonly HashSet<int> NoRetryAfterErrors = new HashSet<int>
        {
            (int) SqlError.MissingParameter,
            (int) SqlError.InvalidObjectName,
            (int) SqlError.PermissionDenied,
            (int) SqlError.ColumnDoesNotAllowNulls,
            (int) SqlError.ConstraintViolation,
            (int) SqlError.DuplicateIndexKey,
            (int) SqlError.DuplicatePrimaryKey,
            (int) SqlError.ProcedureNotFound,
            (int) SqlError.CannotOpenDatabase,
            (int) SqlError.ErrorConvertingDataType,
            (int) SqlError.UnexpectedOutParameter,
            (int) SqlError.UntrustedDomainLogin,
            (int) SqlError.LoginFailed
        };

        /// <summary>
        /// These Microsoft SQL Client error codes should indicate that the database is unavailable
        /// </summary>
        private static readonly HashSet<int> ConnectivityErrors = new HashSet<int>
        {
            (int) SqlError.PoolTimeoutExpired,
            (int) SqlError.InstanceNotFound,
            (int) SqlError.NetworkError_2,
            (int) SqlError.NetworkError_5,
            (int) SqlError.NetworkError_53,
            (int) SqlError.NetworkError_258,
            (int) SqlError.DatabaseReadOnly,
            (int) SqlError.AlwaysOnRestoring,
            (int) SqlError.AlwaysOnReadOnly,
            (int) SqlError.AlwaysOnResolving,
            (int) SqlError.NetworkError_1225,
            (int) SqlError.NetworkError_10060,
            (int) SqlError.NetworkError_10061,
            (int) SqlError.NetworkError_11004,
            (int) SqlError.TransportError_64,
            (int) SqlError.TransportError_121,
            (int) SqlError.TransportError_233,
            (int) SqlError.TransportError_10054,
            (int) SqlError.TransactionLogFull,
            (int) SqlError.SqlServicePaused
        };

        /// <summary>
        /// SQL Error types used by the FMA API
        /// </summary>
        [SQLDefine("SqlError")]
        private enum SqlError
        {
            PoolTimeoutExpired = -2,            // SqlConnection:  Timeout expired. The timeout period elapsed prior to obtaining a connection from the pool. This may have occurred because all pooled connections were in use and max pool size was reached.
            InstanceNotFound = -1,              // SqlConnection:  .NET Framework 2.0 only: A connection was successfully established with the server, but then an error occurred during the login process. (provider: SQL Network Interfaces, error: 25 - Connection string is not valid)
            NetworkError_2 = 2,                 // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: SQL Network Interfaces, error: 26 - Error Locating Server/Instance Specified)
            NetworkError_5 = 5,                 // SqlConnectrion: .NET 4.0 only: Could not open a connection to SQL Server
            NetworkError_53 = 53,               // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: Named Pipes Provider, error: 40 - Could not open a connection to SQL Server)
            TransportError_64 = 64,             // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: TCP Provider, error: 0 - The specified network name is no longer available.)
            TransportError_121 = 121,           // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: Shared Memory Provider, error: 0 - No process is on the other end of the pipe.)
            MissingParameter = 201,             // SqlConnection:  The <parameter name> parameter is not supplied
            InvalidObjectName = 208,            // SqlConnection:  Invalid object name
            PermissionDenied = 229,             // SqlConnection:  EXECUTE permission denied ... access to the object is denied
            TransportError_233 = 233,           // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: Shared Memory Provider, error: 0 - No process is on the other end of the pipe.)
            NetworkError_258 = 258,             // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: Named Pipes Provider, error: 258: The wait operation timed out)
            ColumnDoesNotAllowNulls = 515,      // SqlConnection:  Cannot insert the value NULL into column 'XYZ', table '<table name>'; column does not allow nulls. INSERT fails.\nThe statement has been terminated.
            ConstraintViolation = 547,          // SqlConnection:  The Foreign Key constraint is violated
            AlwaysOnRestoring = 927,            // SqlConnection:  Database 'XYZ' cannot be opened. It is in the middle of a restore.
            AlwaysOnReadOnly = 978,             // SqlConnection:  The target database, 'XYZ', is participating in an Always On Availability Group and is currently marked as RESOLVING. Database cannot be queried, updated, backed up, or restored until it finishes resolving. If the Availability Group Failover is set to Manual, a possible corrective action is to fail over the Availability Group to this Availability Replica. A fail over may result in data loss.
            AlwaysOnResolving = 983,            // SqlConnection:  Database 'XYZ' cannot be opened. It is in the middle of the recovery process for an Availability Group (AG) secondary database.
            NetworkError_1225 = 1225,           // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: TCP Provider, error: 10061 - No connection could be made because the target machine actively refused it.)
            DuplicateIndexKey = 2601,           // SqlConnection:  Cannot insert duplicate key row in object '<object name>' with unique index '<index name>'
            DuplicatePrimaryKey = 2627,         // SqlConnection:  Violation of PRIMARY KEY constraint '<constraint name>'. Cannot insert duplicate key in object '<object name>'.
            ProcedureNotFound = 2812,           // SqlConnection:  Could not find stored procedure
            DatabaseReadOnly = 3906,            // SqlConnection:  Failed to update database 'XYZ' because the database is read-only
            CannotOpenDatabase = 4060,          // SqlConnection:  Cannot open database requested by the login
            ErrorConvertingDataType = 8114,     // SqlConnection:  Error converting data type varchar to numeric
            UnexpectedOutParameter = 8162,      // SqlConnection:  Procedure or function '<function/procedure name>' expects parameter '<parameter name>', which was not supplied.
            TransportError_10054 = 10054,       // SqlConnection:  An existing connection was forcibly closed by the remote host
            NetworkError_10060 = 10060,         // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: TCP Provider, error: 10054 - An existing connection was forcibly closed by the remote host.)
            NetworkError_10061 = 10061,         // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: TCP Provider, error: 10060 - The wait operation timed out.)
            NetworkError_11004 = 11004,         // SqlConnection:  A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections. (provider: TCP Provider, error: 0 - No such host is known.)
            TransactionLogFull = 9002,          // SqlConnection:  The transaction log for database 'XYZ' is full. To find out why space in the log cannot be reused, see the log_reuse_wait column in sys.databases
            SqlServicePaused = 17142,           // SqlConnection:  SQL Server service has been paused. No new connections are allowed.
            UntrustedDomainLogin = 18452,       // SqlConnection:  Login failed. The login is from an untrusted domain and cannot be used with Windows authentication.
            LoginFailed = 18456,                // SqlConnection:  Login failed for user '<user name>'
            UserDefinedError = 50000            // SqlConnection:  App-specific error, sub-dived by "State" property
        }
        
        #region Table-value parameter classes

        /// <summary>
        /// Each TVP wrapper is a List copied from the input, so the caller's sequence is enumerated
        /// once at construction. It streams one SqlDataRecord per row.
        /// </summary>
        private sealed class SidTvp : List<SecurityIdentifier>, IEnumerable<SqlDataRecord>
        {
            internal SidTvp(IEnumerable<SecurityIdentifier> values, DbType? elementType) : base(values)
            {
                if ((elementType != null) && (elementType != DbType.AnsiString))
                {
                    throw new ArgumentException("SidTvp: Unsupported DbType: " + elementType);
                }
            }

            internal readonly string TypeName = "SidTvp";

            #region IEnumerable<SqlDataRecord> Members

            IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
            {
                // One record is reused and overwritten for every row. The consumer must read each
                // row before advancing to the next.
                SqlDataRecord sdr = new SqlDataRecord(new SqlMetaData("Value", SqlDbType.VarChar, 186L));

                foreach (SecurityIdentifier sid in this)
                {
                    if (sid == null)
                    {
                        // A null SID fails while the parameter is being streamed during command
                        // execution, not when the parameter is built.
                        throw new ArgumentException("SidTvp::GetEnumerator(): list contains null SID");
                    }

                    sdr.SetString(0, sid.Value);
                    yield return sdr;
                }
            }

            #endregion
        }

        private sealed class GuidTvp : List<Guid>, IEnumerable<SqlDataRecord>
        {
            internal GuidTvp(IEnumerable<Guid> values, DbType? elementType) : base(values)
            {
                if ((elementType != null) && (elementType != DbType.Guid))
                {
                    throw new ArgumentException("GuidTvp: Unsupported DbType: " + elementType);
                }
            }

            internal readonly string TypeName = "GuidTvp";

            #region IEnumerable<SqlDataRecord> Members

            IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
            {
                SqlDataRecord sdr = new SqlDataRecord(new SqlMetaData("Value", SqlDbType.UniqueIdentifier));

                foreach (Guid guid in this)
                {
                    sdr.SetGuid(0, guid);
                    yield return sdr;
                }
            }

            #endregion
        }

        private sealed class StringTvp : List<string>, IEnumerable<SqlDataRecord>
        {
            private readonly SqlDbType ElementType;
            internal readonly string TypeName;

            internal StringTvp(IEnumerable<string> values, DbType? elementType) : base(values)
            {
                // No element type, or String, maps to nvarchar. AnsiString maps to varchar and
                // selects the AnsiStringTvp table type.
                if ((elementType == null) || (elementType == DbType.String))
                {
                    this.ElementType = SqlDbType.NVarChar;
                    this.TypeName = "StringTvp";
                }
                else if (elementType == DbType.AnsiString)
                {
                    this.ElementType = SqlDbType.VarChar;
                    this.TypeName = "AnsiStringTvp";
                }
                else
                {
                    throw new ArgumentException("StringTvp: Unsupported DbType: " + elementType);
                }
            }

            #region IEnumerable<SqlDataRecord> Members

            IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
            {
                // A length of -1 declares a max-length column. Null list entries are sent as SQL
                // NULL.
                SqlDataRecord sdr = new SqlDataRecord(new SqlMetaData("Value", ElementType, -1L));

                foreach (string value in this)
                {
                    if (value != null)
                    {
                        sdr.SetString(0, value);
                    }
                    else
                    {
                        sdr.SetDBNull(0);
                    }

                    yield return sdr;
                }
            }

            #endregion
        }

        private sealed class Uid32Tvp : List<Int32>, IEnumerable<SqlDataRecord>
        {
            internal Uid32Tvp(IEnumerable<Int32> values, DbType? elementType) : base(values)
            {
                if ((elementType != null) && (elementType != DbType.Int32))
                {
                    throw new ArgumentException("Uid32Tvp: Unsupported DbType: " + elementType);
                }
            }
            internal readonly string TypeName = "Uid32Tvp";

            #region IEnumerable<SqlDataRecord> Members

            IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
            {
                SqlDataRecord sdr = new SqlDataRecord(new SqlMetaData("Value", SqlDbType.Int));

                foreach (int guid in this)
                {
                    sdr.SetInt32(0, guid);
                    yield return sdr;
                }
            }

            #endregion

        }

        private sealed class Uid64Tvp : List<Int64>, IEnumerable<SqlDataRecord>
        {
            internal Uid64Tvp(IEnumerable<Int64> values, DbType? elementType) : base(values)
            {
                if ((elementType != null) && (elementType != DbType.Int64))
                {
                    throw new ArgumentException("Uid64Tvp: Unsupported DbType: " + elementType);
                }
            }
            internal readonly string TypeName = "Uid64Tvp";

            #region IEnumerable<SqlDataRecord> Members

            IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
            {
                SqlDataRecord sdr = new SqlDataRecord(new SqlMetaData("Value", SqlDbType.BigInt));

                foreach (long guid in this)
                {
                    sdr.SetInt64(0, guid);
                    yield return sdr;
                }
            }

            #endregion

        }
        #endregion
    }

    /// <summary>
    /// Raised in place of the InvalidOperationException from Open on a closed connection, so the
    /// error is a DbException. GetExceptionCategory maps it to ConnectionFailed, and
    /// CanRetryAfterException allows a retry.
    /// </summary>
    public sealed class SqlPoolTimeoutException : DbException
    {
        internal SqlPoolTimeoutException(InvalidOperationException ex) : base(ex.Message, ex)
        {
        }
    }
}
