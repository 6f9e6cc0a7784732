using System;
using System.IO;

namespace Obrotro.Authentication.UserCredentialServices.Pipes
{
    /// <summary>
    /// One server end of a named pipe, as a NamedPipeService creates and serves it.
    /// </summary>
    public interface IPipeInstance : IDisposable
    {
        Stream Stream { get; }

        void WaitForConnection();

        void Disconnect();
    }
}
