namespace Obrotro.Console.Common.Services
{
    public class CredentialsService : ICredentialsService
    {
    }
}
