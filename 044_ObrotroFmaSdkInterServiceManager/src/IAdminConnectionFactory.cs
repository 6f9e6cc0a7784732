namespace Obrotro.Fma.Sdk.InterServiceManager
{
  /// <summary>
  ///   Creates and caches admin connections for a given Service Contract.
  /// </summary>
  /// <typeparam name="T">Service Contract Interface.</typeparam>
  internal interface IAdminConnectionFactory<T>
      where T : class
  {
    /// <summary>
    ///   Gets an admin connection to the given service instance.
    /// </summary>
    /// <param name="serviceInstance">The service instance to connect to.</param>
    /// <param name="sdkBinding">The binding to use.</param>
    /// <param name="interServiceManager">The inter service manager.</param>
    /// <param name="cachedConnection">Whether a cached connection may be, or was, used.</param>
    /// <returns>The admin connection.</returns>
    IAdminConnection<T> GetAdminConnection(Types.ServiceInstance serviceInstance, SdkBinding sdkBinding, IInterServiceManager interServiceManager, ref bool cachedConnection);

    /// <summary>
    ///   Caches an admin connection.
    /// </summary>
    /// <param name="connection">Admin connection object to cache.</param>
    void CacheConnection(IAdminConnection<T> connection);
  }
}
