namespace Obrotro.ConfigurationLogging.Client
{
    using System;
    using System.Collections.Generic;

    /// <summary>A logged operation in progress: its details, its result, its end.</summary>
    public interface ILowLevelOperationScope : IDisposable
    {
        void StartAndStopLoggableDetails(IEnumerable<OperationDetailInfoBase> details);

        void SetOperationResult(bool isSuccessful, DateTime endTime, string errorMessage);

        void StopOperation();
    }
}
