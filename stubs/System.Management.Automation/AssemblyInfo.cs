// Stand-in for PowerShell's System.Management.Automation: the identity that PowerShell Standard's reference assembly carries.
using System.Reflection;

[assembly: AssemblyVersion("3.0.0.0")]
