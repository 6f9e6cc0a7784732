namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the type of the catalog.
    /// </summary>
    /// <remarks>Use the Test-BrokerCatalogName cmdlet to validate machine catalog names.</remarks>
    public enum CatalogType
    {
        /// <summary>
        /// Thin-Cloned catalog - MCS catalog type.
        /// </summary>
        ThinCloned,

        /// <summary>
        /// Fully provisioned catalog (single image) - MCS catalog type.
        /// </summary>
        SingleImage,

        /// <summary>
        /// Power-managed catalog - manage workstation or other machines via Power Management (WoL or other) - RemotePC catalog type.
        /// </summary>
        PowerManaged,

        /// <summary>
        /// Unmanaged catalog - machines are explicitly managed through AD group - RemotePC catalog type.
        /// </summary>
        Unmanaged,

        /// <summary>
        /// A catalog based on a PVS user device collection
        /// </summary>
        Pvs,

        /// <summary>
        /// A catalog based on a PVD collection.
        /// </summary>
        Pvd,

        /// <summary>
        /// A catalog of user devices that can be brokered by PVS or PVD.
        /// This is a combination of <see cref="Pvs"/> and <see cref="Pvd"/>
        /// that allows a machine to move between being brokered by PVS
        /// or being brokered by PVD.
        /// </summary>
        PvsPvd
    }
}
