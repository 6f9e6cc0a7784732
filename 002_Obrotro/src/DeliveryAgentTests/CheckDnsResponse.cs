using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    public class CheckDnsResponse : ITestResponse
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
            // The wrapper is read-only, but it reflects later changes to the underlying list.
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
            // Adds a one-space separator before each message after the first.
            if ( m_MessageList.Count > 0)
                    messageToAdd = " " + messageToAdd;
             m_MessageList.Add(messageToAdd);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameter-less constructor for the CheckDNS test
        /// </summary>
        public CheckDnsResponse()
        {
            m_TestName = Test.CheckDns;
            // The display name is "CHECKDNS".
            m_TestDisplayName = nameof(CheckDns).ToUpperInvariant();
            m_TestDescription = Strings.CheckDns_Desc;
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }
        /// <summary>
        /// Constructor for the CheckDNS test
        /// </summary>
        /// <param name="testRes">The result of the CheckDNS test</param>
        public CheckDnsResponse(Result testRes)
        {
            m_TestName = Test.CheckDns;
            m_TestDisplayName = nameof(CheckDns).ToUpperInvariant();
            m_TestDescription = Strings.CheckDns_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        /// <summary>
        /// Constructor for the CheckDNS test
        /// </summary>
        /// <param name="testRes">The result of the CheckDNS test</param>
        /// <param name="listOfMessages">Messages in the output</param>
        public CheckDnsResponse(Result testRes, IEnumerable<string> listOfMessages)
        {
            m_TestName = Test.CheckDns;
            m_TestDisplayName = nameof(CheckDns).ToUpperInvariant();
            m_TestDescription = Strings.CheckDns_Desc;
            TestResult = testRes;
            // The listOfMessages argument must not be null, and it is copied without extra
            // spacing.
            m_MessageList = new List<string>(listOfMessages);
        }
        #endregion
    }
}
