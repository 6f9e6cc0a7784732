namespace Obrotro.Fma.Sdk.InterServiceManager
{
  using System;
  using System.Collections.Generic;
  using System.ServiceModel.Channels;

  /// <summary>
  ///   A connection to a remote service with the given Service Contract.
  /// </summary>
  /// <typeparam name="T">Service Contract Interface.</typeparam>
  internal interface IAdminConnection<T>
      where T : class
  {
    /// <summary>
    ///   Calls an operation on the remote service.
    /// </summary>
    /// <typeparam name="TResult">Return type</typeparam>
    /// <param name="operation">Operation to call on remote service.</param>
    /// <param name="headersToAdd">Message headers to be sent along with the call.</param>
    /// <returns>The value the operation gives us.</returns>
    TResult CallAndRetry<TResult>(Func<T, TResult> operation, IEnumerable<MessageHeader> headersToAdd);
  }
}
