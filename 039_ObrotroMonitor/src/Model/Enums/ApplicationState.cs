namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Represents whether or not the application is allowed to be shared and used by multiple users.
    /// </summary>
    public enum ApplicationState
    {
        /// <summary>
        /// Unknown is the default value, 0.
        /// </summary>
        Unknown,
        Enabled,
        Disabled
    }
}
