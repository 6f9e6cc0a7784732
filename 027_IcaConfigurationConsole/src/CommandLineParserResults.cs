using System.Collections.Generic;

namespace Obrotro
{
    /// <summary>
    /// The arguments of one parse, as given: bound to a property, named a switch but with a value
    /// its property cannot take, or matching no switch.
    /// </summary>
    public sealed class CommandLineParserResults
    {
        public List<string> MatchedParameters { get; } = new List<string>();

        public List<string> InvalidParameters { get; } = new List<string>();

        public List<string> UnmatchedParameters { get; } = new List<string>();
    }
}
