namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Gives the next wait, in milliseconds, before a retry.</summary>
    public interface IRetryAlgorithm
    {
        int NextRetryTimeout(object state = null);

        void Reset();
    }
}
