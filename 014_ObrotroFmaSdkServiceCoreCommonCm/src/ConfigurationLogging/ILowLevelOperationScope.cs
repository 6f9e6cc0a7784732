namespace Obrotro.ConfigurationLogging.Client
{
    using System;
    using System.Collections.Generic;

    /// <summary>A logged operation in progress: its details, its result, its end.</summary>
    public interface ILowLevelOperationScope : IDisposable
    {
        void StartAndStopLoggableDetails(IEnumerable<OperationDetailInfoBase> details);

        /// <summary>Why the caller's bearer token was refused; empty when it was accepted.</summary>
        string InvalidBearerTokenMessage { get; }

        void SetOperationResult(bool isSuccessful);

        void SetOperationResult(bool isSuccessful, DateTime endTime, string errorMessage);

        void StopOperation();
    }
}
