/*
 * Describes one diagnostic test's outcome: its Test identifier, display text, a settable Result
 * and messages added through AddToMessageList.
 */
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    public interface ITestResponse
    {
        Test TestName { get; }
        string TestDisplayName { get; }
        string TestDescription { get; }
        Result TestResult { get; set; }
        ReadOnlyCollection<string> MessageList { get; }
        void AddToMessageList(string messageToAdd);
    }
}
