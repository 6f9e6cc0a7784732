namespace Obrotro.Console.Common
{
    /// <summary>Called by UnsafeThreadHelper with the stack trace of a wait on an unsafe thread.</summary>
    public delegate void UnsafeThreadHandler(string stackTrace);
}
