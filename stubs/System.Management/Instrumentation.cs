// Stand-in for System.Management.Instrumentation (WMI.NET provider extensions): InstrumentationManager, which
// enters a provider's classes in the WMI stand-in (WmiRepository.cs), and the schema installers. The
// attributes a provider marks its classes with are in Provider/ProviderAttributes.cs.
// The older WMI.NET 1.0 model is here too: Instrumentation publishes instances of [InstrumentationClass]
// classes (served in the namespace of the assembly's [Instrumented]) and fires their events to the
// ManagementEventWatchers of this process.
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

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

    /// <summary>The older (WMI.NET 1.0) schema installer: it enters the [InstrumentationClass] classes of the
    /// installer's assembly, so that other processes find them (see WmiRepository.cs).</summary>
    public class DefaultManagementProjectInstaller : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            Instrumentation.RegisterAssembly(GetType().Assembly);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Instrumentation.UnregisterAssembly(GetType().Assembly);
        }
    }

    /// <summary>WMI.NET 1.0: instances are published while the process runs; an event reaches the watchers at once.</summary>
    public static class Instrumentation
    {
        static readonly List<object> published = new List<object>();
        static readonly HashSet<Assembly> registered = new HashSet<Assembly>();

        internal static event Action<object> Fired;

        public static void Publish(object instanceData)
        {
            RegisterAssembly(instanceData.GetType().Assembly);
            lock (published)
                if (!published.Contains(instanceData))
                    published.Add(instanceData);
        }

        public static void Revoke(object instanceData)
        {
            lock (published)
                published.Remove(instanceData);
        }

        public static void Fire(object eventData)
        {
            RegisterAssembly(eventData.GetType().Assembly);
            Fired?.Invoke(eventData);
        }

        internal static List<object> Published(Type type)
        {
            lock (published)
                return published.Where(type.IsInstanceOfType).ToList();
        }

        internal static IEnumerable<Type> ClassesOf(Assembly assembly) =>
            assembly.GetTypes().Where(t => t.IsDefined(typeof(InstrumentationClassAttribute), false));

        /// <summary>The schema is entered once per assembly, on its install or its first use.</summary>
        internal static void RegisterAssembly(Assembly assembly)
        {
            lock (registered)
                if (registered.Add(assembly))
                    foreach (var type in ClassesOf(assembly))
                        WmiRepository.Register(type);
        }

        /// <summary>The schema is taken out on the assembly's uninstall; its next install or use enters it again.</summary>
        internal static void UnregisterAssembly(Assembly assembly)
        {
            lock (registered)
            {
                registered.Remove(assembly);
                foreach (var type in ClassesOf(assembly))
                    WmiRepository.Unregister(type);
            }
        }
    }

    /// <summary>Names the WMI namespace of an assembly's [InstrumentationClass] classes.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class InstrumentedAttribute : Attribute
    {
        public InstrumentedAttribute(string namespaceName)
        {
            NamespaceName = namespaceName;
        }

        public string NamespaceName { get; }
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
