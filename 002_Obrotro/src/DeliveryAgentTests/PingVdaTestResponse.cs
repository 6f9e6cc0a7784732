using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// PingVDA test response class implementing the ITestResponse interface
    /// </summary>
    public class PingVdaTestResponse : ITestResponse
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
            // Returns a read-only wrapper over the live list, not a copy, so later additions show
            // through the wrapper.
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
            // Each message after the first gets a leading space, so the messages read as one run
            // of text when concatenated.
            if (m_MessageList.Count > 0)
                messageToAdd = " " + messageToAdd;
            m_MessageList.Add(messageToAdd);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameter-less constructor for the PingVDA test
        /// </summary>
        public PingVdaTestResponse()
        {
            m_TestName = Test.PingVdaTest;
            // The display name is the test class name in upper case, "PINGVDATEST".
            m_TestDisplayName = nameof(PingVdaTest).ToUpperInvariant();
            m_TestDescription = Strings.PingVdaTest_Desc;
            // A response made without a result defaults to Fail until a caller sets TestResult.
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }
        /// <summary>
        /// Constructor for the PingVDA test
        /// </summary>
        /// <param name="testRes">Result of the PingVDA test</param>
        public PingVdaTestResponse( Result testRes )
        {
            m_TestName = Test.PingVdaTest;
            m_TestDisplayName = nameof(PingVdaTest).ToUpperInvariant();
            m_TestDescription = Strings.PingVdaTest_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        /// <summary>
        /// Constructor for the PingVDA test
        /// </summary>
        /// <param name="testRes">Result of the PingVDA test</param>
        /// <param name="msgs">Messages of the PingVDA test</param>
        public PingVdaTestResponse( Result testRes, IEnumerable<string> msgs)
        {
            m_TestName = Test.PingVdaTest;
            m_TestDisplayName = nameof(PingVdaTest).ToUpperInvariant();
            m_TestDescription = Strings.PingVdaTest_Desc;
            TestResult = testRes;
            // Copies the given messages as they are, without the spacing that AddToMessageList
            // adds. Throws if msgs is null.
            m_MessageList = new List<string>(msgs);
        }
        #endregion
    }
}
