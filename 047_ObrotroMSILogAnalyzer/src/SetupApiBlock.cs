using System.Collections.Generic;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// One "{name ... exit}" block of a setupapi log section.
    /// </summary>
    public class SetupApiBlock
    {
        public string blockName = "";
        public List<string> blockMessages = new List<string>();
        public string exitCode = "";
        public bool warningOrErrorFound;
    }
}
