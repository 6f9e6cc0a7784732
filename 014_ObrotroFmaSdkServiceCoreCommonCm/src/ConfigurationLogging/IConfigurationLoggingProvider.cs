namespace Obrotro.ConfigurationLogging.Client
{
    /// <summary>The configuration logging service's client: records each administrative change as an operation.</summary>
    public interface IConfigurationLoggingProvider
    {
        ILowLevelOperationScope StartLoggableOperation(LowLevelOperationInfo operation);
    }
}
