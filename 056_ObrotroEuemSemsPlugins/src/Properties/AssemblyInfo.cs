using System.Management.Instrumentation;

// The namespace that the WMI consumers (012, 043) read the Obrotro_Euem_* classes from.
[assembly: Instrumented(@"root\obrotro\euem")]
