using System.Runtime.CompilerServices;

// The loaders are internal: the example program runs them, and the tests check the product catalogue.
[assembly: InternalsVisibleTo("ImageAnalysisExample")]
[assembly: InternalsVisibleTo("Obrotro.Tests")]
