using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// CheckICAListener test response class implementing the ITestResponse interface
    /// </summary>
    public class CheckIcaListenerResponse : ITestResponse
    {
        #region Public Properties
        /// <summary>
        /// An identifier of the test
        /// </summary>
        public Test TestName
        {
            get { return m_TestName;  }
        }
        /// <summary>
        /// A user-friendly name of the test
        /// </summary>
        public string TestDisplayName
        {
            get { return m_TestDisplayName;  }
        }
        /// <summary>
        /// The description of the test
        /// </summary>
        public string TestDescription
        {
            get { return m_TestDescription;  }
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
            // Returns a read-only view over the live list, not a snapshot.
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
            // This response prefixes two spaces rather than one, so the combined messages from
            // CheckListeners are indented.
            if( m_MessageList.Count > 0)
                    messageToAdd = "  " + messageToAdd;
            m_MessageList.Add(messageToAdd);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameter-less constructor for the CheckICAListener test
        /// </summary>
        public CheckIcaListenerResponse()
        {
            m_TestName = Test.CheckIcaListener;
            // The display name is "CHECKICALISTENER".
            m_TestDisplayName = nameof(CheckIcaListener).ToUpperInvariant();
            m_TestDescription = Strings.CheckIcaListener_Desc;
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }

        /// <summary>
        /// Constructor for the CheckICAListener test
        /// </summary>
        /// <param name="testRes">The result of the CheckICAListener test</param>
        public CheckIcaListenerResponse(Result testRes)
        {
            m_TestName = Test.CheckIcaListener;
            m_TestDisplayName = nameof(CheckIcaListener).ToUpperInvariant();
            m_TestDescription = Strings.CheckIcaListener_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        /// <summary>
        /// Constructor for the CheckICAListener test
        /// </summary>
        /// <param name="testRes">The result of the CheckICAListener test</param>
        /// <param name="msgs">Messages if any to append</param>
        public CheckIcaListenerResponse(Result testRes, IEnumerable<string> msgs)
        {
            m_TestName = Test.CheckIcaListener;
            m_TestDisplayName = nameof(CheckIcaListener).ToUpperInvariant();
            m_TestDescription = Strings.CheckIcaListener_Desc;
            TestResult = testRes;
            // The messages are copied without their prefix being applied. Throws if msgs is null.
            m_MessageList = new List<string>(msgs);
        }
        #endregion
    }
}
