/*
 * Lists the states a service can report: general ones (Unknown, Unconfigured, Operational, Error),
 * then findings about its data access layer, database connection, schema version, registration and
 * configuration.
 */
namespace Obrotro.Fma.Sdk.Utilities.Service
{
    /// <summary>The state of a service and of its database, as a service reports it.</summary>
    public enum ServiceStatus
    {
        /// <summary>
        /// As the first member, Unknown has the value 0, so a default or unset ServiceStatus reads
        /// as Unknown.
        /// </summary>
        Unknown,
        Unconfigured,
        Operational,
        Error,
        ServiceStatusTestingDB,
        DalOk,
        DalInitialized,
        DalNotInitialized,
        DalUninitialized,
        HANotInitialized,
        MissingConfigurationInformation,
        InvalidConnectionString,
        ConnectionStringSucceededButNotObrotroDatabase,
        ConnectionStringSucceededButSchemaUninitialized,
        DbUpdateAvailable,
        DbDowngradeAvailable,
        DbUpdateInProgress,
        DbNotFound,
        DbConversionFromExpress,
        ServiceNotRegistered,
        SchemaOutOfDate,
        SchemaLaterThanServiceSchema,
        WCFProperlyConfiguredAndOperational,
        DBPermissionError,
        ConfigurationInvalid
    }
}
