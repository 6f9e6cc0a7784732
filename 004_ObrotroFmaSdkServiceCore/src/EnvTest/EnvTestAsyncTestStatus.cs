namespace Obrotro.EnvTest.Interfaces
{
    /// <summary>The state of a test run asynchronously.</summary>
    public enum EnvTestAsyncTestStatus
    {
        NotFound,
        Running,
        Completed,
    }
}
