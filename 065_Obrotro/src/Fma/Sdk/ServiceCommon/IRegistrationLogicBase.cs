namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using Utilities.Service;

    /// <summary>
    /// Contract for objects to implement to support the dynamic registration and management of services
    /// in a service registry backend
    /// </summary>
    public interface IRegistrationLogicBase
    {        
        /// <summary>
        /// Gets the state of the service registration.
        /// </summary>
        /// <returns>The state of the service registration.</returns>
        ServiceRegistrationStates GetRegistrationState();
    }
}
