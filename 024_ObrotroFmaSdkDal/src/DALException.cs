using System;
using System.Globalization;

using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.Dal {
  /// <summary>
  /// Base exception for all DAL exceptions.
  /// </summary>
  public abstract class DALException : Exception {
    public object ErrorUniqueId { get; set; }

    protected DALException(string message) : base(message) {
    }

    protected DALException(string message, Exception ex) : base(message, ex) {
    }

    /// <summary>
    /// The format uses invariant culture, and inner is passed as the inner exception.
    /// </summary>
    protected DALException(Exception inner, string format, params object[] args)
        : base(string.Format(CultureInfo.InvariantCulture, format, args), inner) {
    }
  }

  /// <summary>
  /// Exception thrown if a duplicate key insert failed.
  /// </summary>
  public class DALDuplicateRecordException : DALException {
    public DALDuplicateRecordException(string message) : base(message) {
    }

    internal DALDuplicateRecordException(string message, Exception ex) : base(message, ex) {
    }
  }

  /// <summary>
  /// Exception thrown if wrong type of connection details is used.
  /// </summary>
  public class DALUnsupportedProviderException : DALException {
    internal DALUnsupportedProviderException(string message) : base(message) {
    }
  }

  /// <summary>
  /// Exception thrown if connection details are missing or invalid.
  /// </summary>
  public class DALInvalidConnectionDetailsException : DALException {
    public bool IsNullConnectionDetails { get; private set; }

    public DALInvalidConnectionDetailsException(string message, bool isNull) : base(message) {
      IsNullConnectionDetails = isNull;
    }

    public DALInvalidConnectionDetailsException(Exception ex) : base("Invalid database connection details", ex) {
      IsNullConnectionDetails = false;
    }
  }

  /// <summary>
  /// Exception thrown if an unsupported wildcard pattern is used.
  /// </summary>
  public class DALUnsupportedWildcardException : DALException {
    internal DALUnsupportedWildcardException(string pattern) : base("Unsupported wildcard pattern: " + pattern) {
    }
  }

  public class DALReaperActionDeferredException : DALException {
    internal DALReaperActionDeferredException(string reason) : base(reason) {
    }
  }

  public class DALControllerNotInSiteException : DALException {
    public DALControllerNotInSiteException(string machine) : base("Controller not in site: " + machine) {
    }

    public DALControllerNotInSiteException(int uid) : base("Controller not in site: Uid=" + uid) {
    }
  }

  public class DALInvalidConnectionStringException : DALException {
    public string ConnectionString { get; private set; }

    public DALInvalidConnectionStringException(string connectionString, Exception inner)
        : base("Invalid connection string", inner) {
      ConnectionString = connectionString;
    }
  }

  /// <summary>
  /// Exception base class for data-store errors.
  /// </summary>
  public class DALDataStoreException : DALException {
    public string ConnectionString { get; private set; }

    /// <summary>
    /// The text is filled only when the inner exception is a SqlException. It is prefixed by the
    /// procedure name when that is known, otherwise it is empty.
    /// </summary>
    public string SqlErrorText {
      get {
        var ex = InnerException as System.Data.SqlClient.SqlException;
        if (ex != null) {
          return (string.IsNullOrEmpty(ex.Procedure)) ? ex.Message : ex.Procedure + ": " + ex.Message;
        }
        else {
          return string.Empty;
        }
      }
    }

    /// <summary>
    /// The number is 0 when there is no SqlException inside.
    /// </summary>
    public int SqlErrorNumber {
      get {
        var ex = InnerException as System.Data.SqlClient.SqlException;
        if (ex != null) {
          return ex.Number;
        }
        else {
          return 0;
        }
      }
    }

    public string DataSource { get; private set; }

    public DALDataStoreException(string message) : base(message) {
    }

    public DALDataStoreException(string message, Exception ex) : base(message, ex) {
    }

    /// <summary>
    /// The connection string and data source are captured from the transaction. DataSource is null
    /// if no connection was ever opened.
    /// </summary>
    internal DALDataStoreException(string message, Exception ex, FenvavelTx tx) : base(message, ex) {
      ConnectionString = tx.ConnectionString;
      DataSource = tx.DataSource;
    }
  }

  public class DALControllerNameLookupException : DALException {
    public string ControllerSid { get; private set; }
    public string ExceptionType { get; private set; }
    public string ExceptionMessage { get; private set; }

    public DALControllerNameLookupException(
        System.Security.Principal.SecurityIdentifier sid,
        Exception ex) : base(ex, "Failed to lookup name of controller: {0}", sid) {
      // sid must not be null, because its Value is read here after the base constructor has
      // already formatted it.
      ControllerSid = sid.Value;
      ExceptionType = ex.GetType().ToString();
      ExceptionMessage = ex.Message;
    }
  }

  /// <summary>
  /// Exception thrown if a connection to the data-source could not
  /// be established.
  /// </summary>
  public class DALConnectionFailedException : DALDataStoreException {
    public DALConnectionFailedException(Exception ex, FenvavelTx tx) : base("Cannot connect to database server", ex, tx) {
    }
  }

  /// <summary>
  /// Exception thrown if a connection to the data-source could
  /// not authenticate the user name and password supplied in
  /// the connection string.
  /// </summary>
  public class DALAuthenticationException : DALDataStoreException {
    internal DALAuthenticationException(Exception ex, FenvavelTx tx) : base("Database authentication failed", ex, tx) {
    }
  }

  /// <summary>
  /// Exception thrown if the database or data-source cannot be found.
  /// </summary>
  public class DALDatabaseNotFoundException : DALDataStoreException {
    internal DALDatabaseNotFoundException(Exception ex, FenvavelTx tx) : base("Database not found or not accessible", ex, tx) {
    }
  }

  /// <summary>
  /// Exception thrown if the database schema is missing one or more
  /// expected stored procedures.
  /// </summary>
  public class DALProcedureNotFoundException : DALDataStoreException {
    internal DALProcedureNotFoundException(Exception ex, FenvavelTx tx) : base(
                                                                          "Schema or stored procedure not found",
                                                                          ex,
                                                                          tx) {
    }
  }

  /// <summary>
  /// Exception thrown if the user does not have the required
  /// database permissions for an operation.
  /// </summary>
  public class DALPermissionDeniedException : DALDataStoreException {
    internal DALPermissionDeniedException(Exception ex, FenvavelTx tx) : base(
                                                                         "Permission denied on table or stored procedure",
                                                                         ex,
                                                                         tx) {
    }
  }

  /// <summary>
  /// Exception thrown if operation violates a constraint
  /// in the database (other than primary/unique key constraint).
  /// </summary>
  public class DALConstraintViolationException : DALDataStoreException {
    internal DALConstraintViolationException(Exception ex, FenvavelTx tx) : base(
                                                                            "Constraint violation occurred",
                                                                            ex,
                                                                            tx) {
    }
  }

  public class DALConnectivityEventArgs : EventArgs {
    internal DALConnectivityEventArgs(
        DateTime eventTime,
        DALConnectivity connectivity,
        DALConnectivity previousConnectivity,
        Exception ex) {
      Time = eventTime;
      Connectivity = connectivity;
      PreviousConnectivity = previousConnectivity;
      Exception = ex;
    }

    public DateTime Time { get; }
    public DALConnectivity Connectivity { get; }
    public DALConnectivity PreviousConnectivity { get; }

    public Exception Exception { get; }
  }
}
