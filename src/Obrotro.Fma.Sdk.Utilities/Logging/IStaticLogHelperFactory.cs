namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Builds the log behind a StaticLogHelper.</summary>
    public interface IStaticLogHelperFactory
    {
        IFmaLog BuildFmaLog();
    }
}
