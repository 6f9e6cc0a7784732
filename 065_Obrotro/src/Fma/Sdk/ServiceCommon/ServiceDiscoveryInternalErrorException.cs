using System;
using System.ServiceModel;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Represets an exception that could not be properly propogated through WCF.
    /// </summary>
    [Serializable]
    public class ServiceDiscoveryInternalErrorException : ServiceRegistryException
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceDiscoveryInternalErrorException"/> class.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="args">The args.</param>
        public ServiceDiscoveryInternalErrorException(string msg, params object[] args) : base(msg, args) { }
        #endregion Constructors
    }

}
