using System;

namespace Obrotro.Fma.Sdk.Utilities.Service
{
    /// <summary>Registration states of a service; operations name the set of states they run in.</summary>
    [Flags]
    public enum ServiceRegistrationStates
    {
        None = 0,
        Initial = 0x1,
        Pending = 0x2,
        Probed = 0x4,
        Registering = 0x8,
        Registered = 0x10,
        Unregistered = 0x20,
        AddedToGroup = 0x40,
        PartialRegistration = 0x80,
        DeferredRegistration = 0x100,
        DatabaseConfigured = 0x200,
        DatabaseError = 0x400,
        SiteConfigured = 0x800,
        SiteConfiguredButNotInitialized = 0x1000
    }
}
