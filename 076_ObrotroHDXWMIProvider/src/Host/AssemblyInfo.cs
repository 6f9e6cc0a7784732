using System.Management.Instrumentation;

// The WMI namespace of the HDX provider, which 079 and 012 query.
[assembly: WmiConfiguration(@"root\obrotro\hdx", HostingModel = ManagementHostingModel.Decoupled)]
