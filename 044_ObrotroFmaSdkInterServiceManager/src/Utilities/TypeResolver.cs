namespace Obrotro.Fma.Sdk.InterServiceManager.Utilities
{
  /// <summary>
  ///   Resolver Class
  /// </summary>
  /// <typeparam name="T">Type of object to resolve to.</typeparam>
  internal static class TypeResolver<T>
      where T : class
  {
    /// <summary>
    ///   Gets or sets the instance of the Resolver object.
    /// </summary>
    internal static T Instance
    {
      get
      {
        return instance;
      }

      set
      {
        // The field is volatile, so an assignment here is seen by other threads without a lock.
        // There is no check-and-set, so two racing first assignments can both run.
        instance = value;
      }
    }

    /// <summary>
    ///   The resolved instance.
    /// </summary>
    private static volatile T instance;
  }
}
