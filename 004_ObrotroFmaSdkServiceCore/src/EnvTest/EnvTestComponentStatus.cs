namespace Obrotro.EnvTest.Interfaces.Core
{
    /// <summary>The status of a component that an environment test checked.</summary>
    public enum EnvTestComponentStatus
    {
        Error,
    }
}
