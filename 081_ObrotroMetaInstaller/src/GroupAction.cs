namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Enumeration of actions performed by the individual installable components.
    /// </summary>
    public enum GroupAction
    {
        /// <summary>
        /// Checking the system (memory, OS version, etc.)
        /// </summary>
        CheckingSystem = 0,

        /// <summary>
        /// Initializing the system.
        /// </summary>
        Initializing,

        /// <summary>
        /// Installing core components.
        /// </summary>
        Installing,

        /// <summary>
        /// Configuring the system and insync components.
        /// </summary>
        Configuring,

        /// <summary>
        /// Removing the components.
        /// </summary>
        Removing
    }
}
