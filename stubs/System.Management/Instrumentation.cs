// Stand-in for System.Management.Instrumentation (WMI.NET provider extensions): InstrumentationManager, which
// enters a provider's classes in the WMI stand-in (WmiRepository.cs), and the schema installers. The
// attributes a provider marks its classes with are in Provider/ProviderAttributes.cs.
using System.Configuration.Install;

namespace System.Management.Instrumentation
{
    public static class InstrumentationManager
    {
        public static void RegisterType(Type managementType)
        {
            WmiRepository.Register(managementType);
        }

        public static void UnregisterType(Type managementType)
        {
            WmiRepository.Unregister(managementType);
        }
    }

    /// <summary>On Windows this writes the provider's schema into the WMI repository; the stand-in takes the
    /// schema from the classes when they are registered, so there is nothing to install.</summary>
    public class DefaultManagementInstaller : Installer
    {
    }

    /// <summary>The older (WMI.NET 1.0) schema installer; as above, nothing to install here.</summary>
    public class DefaultManagementProjectInstaller : Installer
    {
    }

    public enum InstrumentationType
    {
        Instance,
        Event,
        Abstract
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class InstrumentationClassAttribute : Attribute
    {
        public InstrumentationClassAttribute(InstrumentationType instrumentationType)
        {
            InstrumentationType = instrumentationType;
        }

        public InstrumentationType InstrumentationType { get; }
    }
}
