namespace Obrotro.MachineCreation.ImagePreparation
{
    /// <summary>
    /// Status codes that provide the outcome of the ImagePreparation action.
    /// </summary>
    public enum PreparationStatus
    {
        /// <summary>
        /// Zero default means an unassigned status reads as NotSet.
        /// </summary>
        NotSet = 0,
        Complete = 1,
        PvdInventoryRequired = 2
    }
}
