/*
 * Defines string keys that label extra diagnostic data: SQL error details and server, database,
 * availability group, listener and mirroring settings. Each key is built by joining a constant
 * dotted prefix to a setting name.
 */
using System;

namespace Obrotro.Fma.Sdk.Dal
{

public static class DalExtraDataConstants
{
    private const string Server = "Server.";
    private const string Database = "Database.";
    /// <summary>
    /// Keys built on this prefix keep the literal {0}; string.Format with "A" turns
    /// DatabaseServerNameKey into "Database.Server.A.Name".
    /// </summary>
    private const string DatabaseServer = "Database.Server.{0}.";
    /// <summary>
    /// The same pattern holds for listeners: ListenerPortKey stays "Database.Listener.{0}.Port"
    /// until formatted.
    /// </summary>
    private const string ListenerServer = "Database.Listener.{0}.";

    /// <summary>
    /// The two SQL error keys have no prefix, unlike the setting keys below.
    /// </summary>
    public const string SqlErrorNumberKey = "SqlErrorNumber";

    public const string SqlErrorTextKey = "SqlErrorText";

    // SQL Server settings
    public const string ServerVersionKey = Server + "Version";
    public const string ServerIsClusteredKey = Server + "IsClustered";

    // Database settings
    public const string DatabaseCollationKey = Database + "Collation";
    public const string DatabaseStatusKey = Database + "Status";
    public const string DatabaseRecoveryModelKey = Database + "RecoveryModel";
    public const string DatabaseLastBackupDateKey = Database + "LastBackupDate";
    public const string DatabaseIsReadCommittedSnapshotOnKey = Database + "IsReadCommittedSnapshotOn";
    public const string DatabaseContainmentTypeKey = Database + "ContainmentType";

    // AG settings
    public const string DatabaseServerNameKey = DatabaseServer + "Name";
    public const string DatabaseServerConnectionResultKey = DatabaseServer + "ConnectionResult";
    /// <summary>
    /// This key uses the plain Database prefix, so it has no placeholder, unlike its neighbours.
    /// </summary>
    public const string DatabaseAvailabilityGroupNameKey = Database + "AvailabilityGroupName";
    public const string DatabaseServerRoleKey = DatabaseServer + "Role";

    // AG Listener settings
    public const string ListenerNameKey = ListenerServer + "Name";
    public const string ListenerPortKey = ListenerServer + "Port";
    public const string ListenerStateKey = ListenerServer + "State";
    public const string ListenerClusterIPConfigurationKey = ListenerServer + "ClusterIPConfiguration";

    // Mirroring Settings
    public const string MirroringEnabledKey = Database + "IsMirroringEnabled";
    public const string MirroringStatusKey = Database + "MirroringStatus";
    /// <summary>
    /// This key shares the placeholder prefix with the AG keys and gives
    /// "Database.Server.{0}.Fqdn".
    /// </summary>
    public const string MirroringServerFqdnKey = DatabaseServer + "Fqdn";
}

} // namespace Obrotro.Fma.Sdk.Dal
