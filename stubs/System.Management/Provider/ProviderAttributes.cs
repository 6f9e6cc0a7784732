// Stand-in for the WMI.NET provider attributes, which the framework keeps in System.Core and Mono's System.Core
// lacks. They cannot live in the System.Management stand-in: a project that references it and System.Core would
// see each type twice (CS0433). So a provider project compiles this file into itself, where its own (internal)
// copy takes the place of System.Core's (warning CS0436):
//   <Compile Include="..\stubs\System.Management\Provider\ProviderAttributes.cs" />
// The WMI stand-in (WmiClass.cs) reads these attributes by their full names.
namespace System.Management.Instrumentation
{
    internal enum ManagementHostingModel
    {
        Decoupled,
        NetworkService,
        LocalService,
        LocalSystem
    }

    /// <summary>Names the WMI namespace (Scope) that an assembly's provider classes are served under.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class WmiConfigurationAttribute : Attribute
    {
        public WmiConfigurationAttribute(string scope)
        {
            Scope = scope;
        }

        public string Scope { get; }

        public ManagementHostingModel HostingModel { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    internal sealed class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Singleton { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    internal sealed class ManagementKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    internal sealed class ManagementProbeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ManagementTaskAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ManagementEnumeratorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    internal sealed class ManagementBindAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    internal sealed class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
