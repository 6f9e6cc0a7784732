namespace Obrotro.Console.Common.Services
{
    /// <summary>The credentials service that CommonInitialization registers; its callers are outside this library.</summary>
    public interface ICredentialsService
    {
    }
}
