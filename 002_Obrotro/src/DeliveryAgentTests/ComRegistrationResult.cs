using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// COMRegistration test result class implementing the ITestResponse interface
    /// </summary>
    public class ComRegistrationResult : ITestResponse
    {
        #region Public Properties
        /// <summary>
        /// An identifier of the test
        /// </summary>
        public Test TestName
        {
            get { return m_TestName; }
        }
        /// <summary>
        /// A user-friendly name of the test
        /// </summary>
        public string TestDisplayName
        {
            get { return m_TestDisplayName; }
        }
        /// <summary>
        /// The description of the test
        /// </summary>
        public string TestDescription
        {
            get { return m_TestDescription; }
        }
        /// <summary>
        /// The result of the test (pass, fail)
        /// </summary>
        public Result TestResult { get; set; }
        /// <summary>
        /// List of messages when a test is done
        /// </summary>
        public ReadOnlyCollection<string> MessageList
        {
            // The view is read-only but live.
            get { return new ReadOnlyCollection<string>(m_MessageList); }
        }
        #endregion

        #region Private Members
        readonly Test m_TestName;
        readonly string m_TestDisplayName;
        readonly string m_TestDescription;
        readonly List<string> m_MessageList;
        #endregion

        #region Public Methods
        /// <summary>
        /// Method to add a message to the message list
        /// </summary>
        /// <param name="messageToAdd">The message that needs to be added</param>
        public void AddToMessageList(string messageToAdd)
        {
            // Unlike the other responses, no separator is added here.
            m_MessageList.Add(messageToAdd);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor for the COMRegistration test
        /// </summary>
        /// <param name="testRes">The result of the COMRegistration test</param>
        /// <param name="msg">The message of the COMRegistration test</param>
        public ComRegistrationResult(Result testRes, string msg)
        {
            m_TestName = Test.COMRegistrationTest;
            TestResult = testRes;
            // The list always starts with the given message, even if it is null.
            m_MessageList = new List<string>() { msg };
            // The display name comes from localized resources, not from a class name.
            m_TestDisplayName = Strings.COMRegistrationCheck_TestName;
            m_TestDescription = Strings.COMRegistrationCheck_TestDescription;
        }
        #endregion
    }
}
