using System.Runtime.CompilerServices;

// The tests drive Program and CommandLine, which are internal.
[assembly: InternalsVisibleTo("Obrotro.Tests")]
