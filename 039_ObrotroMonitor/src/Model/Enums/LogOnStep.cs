namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the steps of a Logon.
    /// </summary>
    public enum LogOnStep
    {
        /// <summary>
        /// The Total Logon Time.
        /// </summary>
        Total,

        /// <summary>
        /// The Brokering Duration.
        /// </summary>
        Brokering,

        /// <summary>
        /// The vmStart Duration.
        /// </summary>
        VMStart,

        /// <summary>
        /// The hdx Duration.
        /// </summary>
        Hdx,

        /// <summary>
        /// The authentication Duration.
        /// </summary>
        Authentication,

        /// <summary>
        /// The gpos Duration.
        /// </summary>
        Gpos,

        /// <summary>
        /// The LogOnScripts Duration.
        /// </summary>
        LogOnScripts,

        /// <summary>
        /// The ProfileLoad Duration.
        /// </summary>
        ProfileLoad,

        /// <summary>
        /// The Interactive Session Duration.
        /// </summary>
        Interactive,
    }
}
