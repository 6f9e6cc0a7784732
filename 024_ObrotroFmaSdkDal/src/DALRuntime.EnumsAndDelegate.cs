/*
 * Defines the categories that database exceptions are sorted into, the connectivity states, and
 * the callback type that is handed a FenvavelTx.
 */
using System.Data.Common;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.Fma.Sdk.Dal
{
    public enum DBErrorType
    {
        ConnectionFailed,
        AuthenticationFailed,
        DatabaseNotFound,
        ProcedureNotFound,
        PermissionDenied,
        DuplicateRecord,
        ConstraintViolation,
        /// <summary>
        /// SqlTxProvider returns this for any SQL error that no more specific category matches.
        /// </summary>
        GeneralDatabaseError,
        Other  // non-database errors
    }

    public enum DALConnectivity
    {
        Unknown,
        OK,
        Rejected,  // temporary last-resort state during "cool-down" period
        PendingFailure,
        Failed,
        None,
        RetryConnect,
        RetryUpgradeOrDowngrade
    }

    public delegate void FenvavelTxAction(FenvavelTx fenvavelTx);
}
