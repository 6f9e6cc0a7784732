using System;

namespace Obrotro.Monitor.Diagnostics.Contracts
{
    /// <summary>
    /// Argument checks that throw the exception that the caller names, always (not only under a contract rewriter).
    /// </summary>
    public static class Contract
    {
        public static void Requires<TException>(bool condition, string message) where TException : Exception
        {
            if (!condition)
            {
                throw (TException)Activator.CreateInstance(typeof(TException), message);
            }
        }
    }
}
