using System;
using System.Globalization;

namespace Obrotro.Fma.Sdk.InterServiceManager
{
    /// <summary>
    /// Base inter-service manager exception class
    /// </summary>
    [Serializable]
    public abstract class InterServiceManagerException : Exception
    {
        /// <summary>
        /// Every manager error derives from this base, so callers can catch them all with one
        /// handler; it is abstract so only the specific cases below are thrown.
        /// </summary>
        protected InterServiceManagerException(String message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception that is thrown when none of the service instances retrieved from the configuration service match the 
    /// requested client profile
    /// </summary>
    [Serializable]
    public class NoMatchingServiceInstanceException : InterServiceManagerException
    {
        /// <summary>
        /// Thrown when nothing fits the client profile at all, as distinct from instances that fit
        /// but have all failed.
        /// </summary>
        public NoMatchingServiceInstanceException()
            : base("None of the service instances retrieved from the configuration service match the requested client profile") { }
    }

    /// <summary>
    /// Exception that is thrown when all the service instances that matched the get service instance client's options are in the failed state
    /// </summary>
    [Serializable]
    public class AllMatchingServiceInstancesFailedException : InterServiceManagerException
    {
        /// <summary>
        /// Unlike the no-match case, matching instances exist here; they only carry a failure mark,
        /// and clearing it with Reset can make them usable again.
        /// </summary>
        public AllMatchingServiceInstancesFailedException()
            : base("All the service instances that matched the requested client profile are in the failed state") { }
    }

    /// <summary>
    /// Exception that is thrown when none of the supplied set of service instances suit the needs of the client's options and
    /// search parameters 
    /// </summary>
    [Serializable]
    public class NoSuitableServiceInstanceException : InterServiceManagerException
    {
        public NoSuitableServiceInstanceException()
            : base("None of the supplied service instances were suitable") { }
    }

    /// <summary>
    /// Exception that is thrown when the remote service fails to return any service instance
    /// </summary>
    [Serializable]
    public class NoServiceInstanceException : InterServiceManagerException
    {
        /// <summary>
        /// The address only appears in the message text, formatted with invariant culture so it
        /// reads the same on every host.
        /// </summary>
        public NoServiceInstanceException(String address)
            : base(String.Format(CultureInfo.InvariantCulture, "Remote service at {0} failed to return any service instance", address)) { }
    }

    /// <summary>
    /// Exception that is thrown when the remote service instance is owned by a different service, typically an earlier version
    /// </summary>
    [Serializable]
    public class IncompatibleServiceGroupUidException : InterServiceManagerException
    {
        /// <summary>
        /// The constructor takes local before remote, but the message names remote first, so keep
        /// that order when passing the arguments.
        /// </summary>
        public IncompatibleServiceGroupUidException(Guid local, Guid remote)
            : base(String.Format(CultureInfo.InvariantCulture, "Remote service with service group uid {0} is incompatible with current service group uid {1}", remote, local)) { }
    }

    /// <summary>
    /// Exception that is thrown when the service has not be registered with the Central Configuration Service
    /// </summary>
    [Serializable]
    public class ServiceNotRegisteredException : InterServiceManagerException
    {
        public ServiceNotRegisteredException()
            : base("The service must first be registered with the Central Configuration Service") { }
    }

    /// <summary>
    /// Exception that is thrown when the inter service manager has not been initialized
    /// </summary>
    [Serializable]
    public class InitializationException : InterServiceManagerException
    {
        public InitializationException()
            : base("The inter service manager must first be initialized") { }
    }
}
