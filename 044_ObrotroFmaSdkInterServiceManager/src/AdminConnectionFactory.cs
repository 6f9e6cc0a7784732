namespace Obrotro.Fma.Sdk.InterServiceManager
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.Transactions;

  using Obrotro.Fma.Sdk.InterServiceManager.Types;

  /// <summary>
  ///   Creates admin connections (a channel factory per service instance address and binding) and keeps
  ///   the ones that served a call for reuse.
  /// </summary>
  /// <typeparam name="T">Service Contract Interface.</typeparam>
  internal sealed class AdminConnectionFactory<T> : IAdminConnectionFactory<T>
      where T : class
  {
    private readonly ConcurrentDictionary<string, ConcurrentBag<AdminConnection<T>>> cache =
        new ConcurrentDictionary<string, ConcurrentBag<AdminConnection<T>>>(StringComparer.OrdinalIgnoreCase);

    public IAdminConnection<T> GetAdminConnection(ServiceInstance serviceInstance, SdkBinding sdkBinding, IInterServiceManager interServiceManager, ref bool cachedConnection)
    {
      string key = sdkBinding + "|" + serviceInstance.Address;
      ConcurrentBag<AdminConnection<T>> connections;
      AdminConnection<T> connection;
      if (cachedConnection && this.cache.TryGetValue(key, out connections) && connections.TryTake(out connection))
      {
        return connection;
      }

      // A new connection: a failure on it is not retried by the caller.
      cachedConnection = false;
      var address = new EndpointAddress(serviceInstance.Address);
      return new AdminConnection<T>(key, new ChannelFactory<T>(CreateBinding(sdkBinding, address.Uri), address));
    }

    public void CacheConnection(IAdminConnection<T> connection)
    {
      var adminConnection = (AdminConnection<T>)connection;
      this.cache.GetOrAdd(adminConnection.Key, k => new ConcurrentBag<AdminConnection<T>>()).Add(adminConnection);
    }

    /// <summary>
    ///   The binding of the given kind for an address: secured by transport over https, else unsecured.
    /// </summary>
    internal static Binding CreateBinding(SdkBinding sdkBinding, Uri address)
    {
      bool https = address.Scheme == Uri.UriSchemeHttps;
      switch (sdkBinding)
      {
        case SdkBinding.NetTcp:
          return new NetTcpBinding(SecurityMode.None);
        case SdkBinding.WSHttp:
        case SdkBinding.SecureWSHttp:
          return new WSHttpBinding(https ? SecurityMode.Transport : SecurityMode.None);
        case SdkBinding.BasicHttp:
          return new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
        case SdkBinding.NetNamedPipe:
          return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        default:
          throw new NotSupportedException("Binding " + sdkBinding + " is not supported");
      }
    }
  }

  /// <summary>
  ///   A channel factory to one service instance; each call goes over a new channel with the given headers.
  /// </summary>
  /// <typeparam name="T">Service Contract Interface.</typeparam>
  internal sealed class AdminConnection<T> : IAdminConnection<T>, IDisposable
      where T : class
  {
    private readonly ChannelFactory<T> channelFactory;

    internal AdminConnection(string key, ChannelFactory<T> channelFactory)
    {
      this.Key = key;
      this.channelFactory = channelFactory;
    }

    internal string Key { get; }

    public TResult CallAndRetry<TResult>(Func<T, TResult> operation, IEnumerable<MessageHeader> headersToAdd)
    {
      // Mono opens the factory of a WSHttp or NetTcp binding inside a transaction scope that it never ends, which
      // would stay this thread's ambient transaction: the caller's is put back.
      Transaction ambient = Transaction.Current;
      T proxy = this.channelFactory.CreateChannel();
      Transaction.Current = ambient;
      var channel = (IClientChannel)proxy;
      try
      {
        TResult result;
        using (new OperationContextScope(channel))
        {
          foreach (MessageHeader header in headersToAdd)
          {
            OperationContext.Current.OutgoingMessageHeaders.Add(header);
          }

          result = operation(proxy);
        }

        channel.Close();
        return result;
      }
      catch (Exception e) when (e is IOException || e is WebException)
      {
        // A transport that drops the connection (Mono lets these through): WCF reports it as a communication failure.
        channel.Abort();
        throw new CommunicationException(e.Message, e);
      }
      catch
      {
        channel.Abort();
        throw;
      }
    }

    public void Dispose()
    {
      this.channelFactory.Abort();
    }
  }
}
