/*
 * Holds the result of the Remote Desktop Users listing: a fixed test id, display texts, outcome,
 * messages and member names.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>The members of the Remote Desktop Users group, as ProduceOutput prints them.</summary>
    public class RemoteDesktopUsersGroupResult : ITestResponse
    {
        private readonly List<string> m_MessageList = new List<string>();

        public Test TestName
        {
            get { return Test.EnumerateRduGroup; }
        }

        public string TestDisplayName { get; set; }

        public string TestDescription { get; set; }

        public Result TestResult { get; set; }

        public ReadOnlyCollection<string> MessageList
        {
            // Wraps the list without copying it, so later additions show in views already handed
            // out.
            get { return m_MessageList.AsReadOnly(); }
        }

        public IList<string> ListOfUsers { get; set; }

        public void AddToMessageList(string messageToAdd)
        {
            m_MessageList.Add(messageToAdd);
        }
    }
}
