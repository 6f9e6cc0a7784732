/*
 * Exception type with the usual three constructors: none, a message, or a message with a wrapped
 * inner exception. It is marked serializable.
 */
using System;

namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
  [Serializable]
  public class BackendNotFoundException : Exception
  {
    public BackendNotFoundException()
    {
    }

    public BackendNotFoundException(string message) : base(message)
    {
    }

    public BackendNotFoundException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
