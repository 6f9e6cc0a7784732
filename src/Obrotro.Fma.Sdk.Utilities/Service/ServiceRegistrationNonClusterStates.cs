namespace Obrotro.Fma.Sdk.Utilities.Service
{
    /// <summary>State sets of a service outside a cluster, cast to <see cref="ServiceRegistrationStates"/>.</summary>
    public enum ServiceRegistrationNonClusterStates : uint
    {
        Registered = ServiceRegistrationStates.Registered,
        All = 0xFFFFFFFF
    }
}
