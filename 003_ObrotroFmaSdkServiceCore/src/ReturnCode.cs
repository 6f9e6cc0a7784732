/*
 * Lists the result codes carried by ReturnRecord, which stores each code's type name and member
 * name as strings. Values count up implicitly from Success = 0, so inserting a member shifts every
 * later number while names stay the same. Renaming a member, however, stops it matching records
 * that hold the old name.
 */
namespace Obrotro.Fma.Sdk.ServiceCore {
    using System.ComponentModel;

    [Description("thumbprint=tiNzqqofx1FMsxk3vW4oCRjNbvVRPrFvWTyWfPu2Oos=")]
    public enum ReturnCode {
        Success = 0,
        /// <summary>
        /// Unassigned members count up from the one before: NoOp is 1, ExceptionThrown 2 and
        /// InvalidPortNumber 3.
        /// </summary>
        NoOp,
        ExceptionThrown,
        InvalidPortNumber,
        InvalidAdminServer,
        NoDatabaseUpgradeAvailable,
        NoDBConnections,
        DatabaseError,
        DataStoreException,
        DatabaseNotConfigured,
        GetSchemasFailed,
        InvalidDBConnectionString,
        DatabaseConnectionDetailsAlreadyConfigured,
        InvalidWorkflow,
        InvalidWorkflowState,
        NoSuitableServiceInstance,
        IncompatibleServiceGroupUid,
        InvalidPurgeAndAsynchronous,
        JobPurgeFailed,
        InvalidWorkflowHost,
        OperationCanceled,
        UnknownObject,
        PartialData,
        ActiveDirectoryAccountResolutionFailed,
        CouldNotQueryDatabase,
        CommunicationError,
        InvalidParameterCombination,
        InvalidFilter,
        PermissionDenied,
        AuthorizationError,
        ScopeNotFound,
        ConfigurationLoggingError,
        DuplicateObject,
        UnknownDataStore,
        ObjectNotFound,
        ControllerNameLookupFailed,
        PartialDataDetail,
        PartialDataReturned,
        FeatureNotEnabled,
        ServiceStatusNotRunning,
        InvalidBearerToken,
        ServiceConfigurationFailure,
        ConfigurationAlreadyInProgress,
        DatabaseVersionCheckFailed,
        UnauthorizedUser,
        ServiceSessionStateLockTimeoutException,
        AlreadyExists,
        DatabaseOperationFailed,
        WorkflowControlNotSupported,
        NoSuchFailedExecution,
        ExtensionDataNotSuported,
        SiteDatabaseConnectionStringIsAlreadySet,
        BearerTokenIsInvalid,
        ConfigurationLoggingException,
        DatabaseUninitialized,
        SiteNotFound,
        NoAdminDatabase,
        NullObject,
        InvalidFilterCriteria,
        NoScopesAccessible,
        RequestedQueryNotSupported,
        DataStoreAccessError,
        DuplicateRecord,
        UnknownError,
        AdSidTranslationError,
        DatabaseRightNotValid,
        ScriptGenerationFailed,

        /// <summary>
        /// Sits one past ScriptGenerationFailed because it follows the last real code. A new code
        /// inserted above it raises its value by one.
        /// </summary>
        LargestReturnCode,

        /// <summary>
        /// The name the callers give success: the same code as Success, so a record they create is a success.
        /// </summary>
        NoError = Success,
    }
}
