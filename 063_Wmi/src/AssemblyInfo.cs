using System.Management.Instrumentation;

// The WMI namespace of the UPM admin provider: the profiles namespace whose metrics child
// (root\obrotro\profiles\metrics) 012 reads; the provider's classes sit at its root.
[assembly: WmiConfiguration(@"root\obrotro\profiles", HostingModel = ManagementHostingModel.Decoupled)]
