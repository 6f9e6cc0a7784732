namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Base exception class for ServiceRegistry
    /// </summary>
    [Serializable]
    public abstract class ServiceRegistryException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceRegistryException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        protected ServiceRegistryException(string msg, params object[] args) : base(string.Format(CultureInfo.CurrentCulture, msg, args))
        {
        }
    }

    /// <summary>
    /// Represents an internal error that prevents the service registration to be completed successfully.
    /// </summary>
    [Serializable]
    public class ServiceRegistrationInternalErrorException : ServiceRegistryException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceRegistrationInternalErrorException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the situation in which the exception is raised.</param>
        /// <param name="args">The data required to construct the exception.</param>
        public ServiceRegistrationInternalErrorException(string msg, params object[] args) : base(msg, args)
        {
        }
    }
}
