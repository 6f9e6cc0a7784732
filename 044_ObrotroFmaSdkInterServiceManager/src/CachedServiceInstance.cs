using System;
using System.Globalization;
using Obrotro.Fma.Sdk.InterServiceManager.Types;

namespace Obrotro.Fma.Sdk.InterServiceManager
{
    /// <summary>
    /// An internal class used by the Inter-Service Manager to track failures of a service instance
    /// </summary>
    public sealed class CachedServiceInstance
    {
        #region Constructors

        // The service instance should be immutable, therefore, only expose the properties that are consumed
        internal readonly ServiceInstance ServiceInstance;

        /// <summary>
        /// Wraps a service instance with a failure timestamp; the type defaults to the legacy
        /// manager when the caller names none.
        /// </summary>
        internal CachedServiceInstance(ServiceInstance serviceInstance, InterServiceManagerType ismType = InterServiceManagerType.IsmLegacy)
        {
            this.ServiceInstance = serviceInstance;
            // DateTime.MinValue is the "never failed" marker; Reset returns to the same value, so
            // a check against it works both before any failure and after a reset.
            this.FailureTime = DateTime.MinValue;
            this.IsmType = ismType;
        }

        #endregion

        #region Properties

        internal DateTime FailureTime { get; private set; }

        internal InterServiceManagerType IsmType { get; }

        #endregion

        #region Internal methods

        internal void MarkAsFailed()
        {
            // UTC keeps the timestamp independent of the host's time zone, so the failure's age
            // can be compared across machines and clock changes.
            this.FailureTime = DateTime.UtcNow;
        }

        internal void Reset()
        {
            //  This clears the failure time only
            this.FailureTime = DateTime.MinValue;
        }

        internal String Trace()
        {
            // Invariant culture keeps the trace format the same on every host locale.
            return string.Format(CultureInfo.InvariantCulture, "{0} FailureTime: {1}", this.ServiceInstance.Trace(), this.FailureTime);
        }

        #endregion
    }
}
