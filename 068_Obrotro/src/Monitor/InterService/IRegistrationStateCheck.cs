namespace Obrotro.Monitor.InterService
{
    /// <summary>
    /// Interface to determine whether registration site configuration done or not.
    /// </summary>
    public interface IRegistrationStateCheck
    {        
        /// <summary>
        /// Returns whether registration state management site configuration is done or not.
        /// </summary>
        bool IsRegistrationStateSiteConfigured { get; }
    }
}
