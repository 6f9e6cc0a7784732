/*
 * Holds the result of the VDA component check: a fixed test id, display texts, outcome, messages
 * and one row per component.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>The install status and version of each VDA component, as ProduceOutput prints them.</summary>
    public class MsiInstallationStatusResult : ITestResponse
    {
        private readonly List<string> m_MessageList = new List<string>();

        public Test TestName
        {
            get { return Test.VerifyVdaMsisInstalled; }
        }

        public string TestDisplayName { get; set; }

        public string TestDescription { get; set; }

        public Result TestResult { get; set; }

        /// <summary>
        /// Wraps the list without copying it, so messages added later also show in a view taken
        /// earlier.
        /// </summary>
        public ReadOnlyCollection<string> MessageList
        {
            get { return m_MessageList.AsReadOnly(); }
        }

        public IList<MsiVersion> ListOfVdaMsiVersionNumbers { get; set; }

        public void AddToMessageList(string messageToAdd)
        {
            m_MessageList.Add(messageToAdd);
        }

        /// <summary>One component's row.</summary>
        public class MsiVersion
        {
            public string Component { get; set; }

            public InstallStatus InstallStatus { get; set; }

            public string VersionNumber { get; set; }
        }
    }
}
