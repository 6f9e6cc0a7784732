/*
 * Holds the fixed labels and metric names that startup data is keyed by, as constants and arrays;
 * nothing here computes a value, and the three arrays group the names into client, server and
 * profile-derived sets.
 */
namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>
    /// The names of the startup metrics: the properties of the EUEM classes Obrotro_Euem_ClientStartup and
    /// Obrotro_Euem_ServerStartup (root\obrotro\euem) and of the profile management's LogonTimings, and the
    /// breakdowns worked out from the latter.
    /// </summary>
    public static class StringConstants
    {
        /// <summary>
        /// One label per metric set below: client, server, and the server breakdown worked out from
        /// profile timings.
        /// </summary>
        public const string ClientStartupType = "ClientStartup";
        public const string ServerStartupType = "ServerStartup";
        public const string UpmServerStartupType = "UpmServerStartup";

        public static readonly string[] ClientStartupMetrics =
            { "SCD", "SCCD", "CFDCD", "AECD", "BUCC", "COCD", "IFDCD", "LPWD", "NRCD", "NRWD", "RECD", "REWD", "SLCD", "TRWD" };

        /// <summary>
        /// SSSD leads; the other nine names follow in alphabetical order.
        /// </summary>
        public static readonly string[] ServerStartupMetrics =
            { "SSSD", "CASD", "CONSD", "COSD", "DMSD", "LESD", "PCSD", "PLSD", "PNCOSD", "SCSD" };

        /// <summary>
        /// Names of the server start and end timestamps, kept apart from the duration names in
        /// ServerStartupMetrics.
        /// </summary>
        public const string ServerStartTime = "StartTime";
        public const string ServerEndTime = "EndTime";

        /// <summary>
        /// Names of the LogonTimings points, paired as start and end, or start and complete.
        /// </summary>
        public const string LogonScriptsStart = "LogonScriptsStart";
        public const string LogonScriptsEnd = "LogonScriptsEnd";
        public const string GroupPolicyStart = "GroupPolicyStart";
        public const string GroupPolicyComplete = "GroupPolicyComplete";
        public const string ProfileLoadStart = "ProfileLoadStart";
        public const string UPMStart = "UPMStart";
        public const string ProfileLoaded = "ProfileLoaded";
        public const string DesktopReady = "DesktopReady";

        /// <summary>
        /// PLSD and LESD also appear in ServerStartupMetrics; the same strings name the
        /// profile-derived values.
        /// </summary>
        public const string PLSD = "PLSD";
        public const string GPSD = "GPSD";
        public const string LESD = "LESD";
        public const string ALSD = "ALSD";
        public const string SSSDCorrection = "SSSDCorrection";

        /// <summary>
        /// Built from the constants above, so this set stays in step with them.
        /// </summary>
        public static readonly string[] UPMServerStartupMetrics = { PLSD, GPSD, LESD, ALSD, SSSDCorrection };
    }
}
