/*
 * Declares the callback type that ILogger's MessageLogger and ErrorLogger properties hold.
 */
namespace Obrotro.Monitor.Common
{
    public delegate void Logger(string format, params object[] args);
}
