// Stand-in for the client of the Configuration Logging service, a controller service that these machines lack: each
// administrative operation that a service starts (what, by whom, as which administrator type, from where), its
// details and its result are written to the log given, as the record that service would keep.
namespace Obrotro.ConfigurationLogging.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    public sealed class ConfigurationLoggingProvider : IConfigurationLoggingProvider
    {
        private readonly IFmaLog log;

        public ConfigurationLoggingProvider(IFmaLog log)
        {
            this.log = log;
        }

        public ILowLevelOperationScope StartLoggableOperation(LowLevelOperationInfo operation)
        {
            var scope = new Scope(this.log, operation);
            this.log.TraceMsg("Configuration log {0}: started '{1}' by {2} (administrator type {3}) from {4}", scope.Id, operation.Text?.Invoke(), operation.CallerId, operation.AdminType, operation.ClientIPAddress);
            return scope;
        }

        private sealed class Scope : ILowLevelOperationScope
        {
            private readonly IFmaLog log;
            private readonly LowLevelOperationInfo operation;

            public Scope(IFmaLog log, LowLevelOperationInfo operation)
            {
                this.log = log;
                this.operation = operation;
            }

            public Guid Id { get; } = Guid.NewGuid();

            public string InvalidBearerTokenMessage => this.operation.InvalidBearerTokenMessage;

            public void StartAndStopLoggableDetails(IEnumerable<OperationDetailInfoBase> details)
            {
                foreach (var detail in details ?? Enumerable.Empty<OperationDetailInfoBase>())
                {
                    this.log.TraceMsg("Configuration log {0}: '{1}' {2}", this.Id, detail.Text?.Invoke(), detail.IsSuccessful ? "succeeded" : "failed");
                }
            }

            public void SetOperationResult(bool isSuccessful) => this.SetOperationResult(isSuccessful, DateTime.UtcNow, string.Empty);

            public void SetOperationResult(bool isSuccessful, DateTime endTime, string errorMessage)
            {
                this.log.TraceMsg("Configuration log {0}: {1} at {2:o} {3}", this.Id, isSuccessful ? "succeeded" : "failed", endTime, errorMessage);
            }

            public void StopOperation() => this.log.TraceMsg("Configuration log {0}: stopped", this.Id);

            public void Dispose()
            {
            }
        }
    }
}
