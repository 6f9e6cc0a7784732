namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Where user changes are stored for the machines of this catalog.
    /// </summary>
    public enum PersistentUserChangesType : int
    {
        /// <summary>
        /// UNKNOWN. Do not use. Catalog will fail validation.
        /// </summary>
        Unknown,
        /// <summary>
        /// Do not retain user changes
        /// </summary>
        Discard,
        /// <summary>
        /// Store user changes on local disk
        /// </summary>
        OnLocal,
        /// <summary>
        /// Store user changes on PvD
        /// </summary>
        OnPvd
    }
}
