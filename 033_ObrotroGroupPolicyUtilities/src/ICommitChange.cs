namespace Obrotro.GroupPolicy.Utilities
{
    /// <summary>
    /// implemented for objects that track changes and write them through to some back
    /// end persistence framework
    /// </summary>
    public interface ICommitChange
    {
        /// <summary>
        /// Save any changes made to the underlying data for a version group or setting
        /// </summary>
        void SaveChange();
    }

    /// <summary>
    /// controls the processing of Active Directories GPO's and determines which components need processing
    /// </summary>
    [System.Flags]
    public enum Phase
    {
        /// <summary>
        /// used to record when no processing should take place
        /// </summary>
        None = 0x0,

        /// <summary>
        /// indicates that registry settings at the computer level need to be updated
        /// </summary>
        Computer = 0x1,
        
        /// <summary>
        /// indicates that registry settings at the user level need to be updated
        /// </summary>
        User = 0x2,

        /// <summary>
        /// indicates that both computer and user level registry settings need to be updated or written
        /// </summary>
        Both = Computer | User
    }
}
