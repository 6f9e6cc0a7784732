using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obrotro.DeliveryAgentTests
{
    public class AdsidLookupResponse : ITestResponse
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
            // Wraps the live list and does not copy it, so messages added later are still visible.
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
            // Messages after the first get a leading space so the concatenated output keeps its
            // word breaks.
            if ( m_MessageList.Count > 0)
                    messageToAdd = " " + messageToAdd;
            m_MessageList.Add(messageToAdd);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Parameter-less constructor for the ADSIDLookup test
        /// </summary>
        public AdsidLookupResponse()
        {
            m_TestName = Test.AdsidLookup;
            // The display name is "ADSIDLOOKUP", taken from the test class name.
            m_TestDisplayName = nameof(AdsidLookup).ToUpperInvariant();
            m_TestDescription = Strings.ADSIDLookup_Desc;
            // With no result given, the response starts as Fail.
            TestResult = Result.Fail;
            m_MessageList = new List<string>();
        }
        /// <summary>
        /// Constructor of the ADSIDLookup test
        /// </summary>
        /// <param name="testRes">The result of the ADSIDLookup test</param>
        public AdsidLookupResponse(Result testRes)
        {
            m_TestName = Test.AdsidLookup;
            m_TestDisplayName = nameof(AdsidLookup).ToUpperInvariant();
            m_TestDescription = Strings.ADSIDLookup_Desc;
            TestResult = testRes;
            m_MessageList = new List<string>();
        }

        /// <summary>
        /// Constructor of the ADSIDLookup test
        /// </summary>
        /// <param name="testRes">The result of the ADSIDLookup test</param>
        /// <param name="msgs">Messages to if any</param>
        public AdsidLookupResponse(Result testRes, IEnumerable<string> msgs)
        {
            m_TestName = Test.AdsidLookup;
            m_TestDisplayName = nameof(AdsidLookup).ToUpperInvariant();
            m_TestDescription = Strings.ADSIDLookup_Desc;
            TestResult = testRes;
            // Copies the messages without adding spacing. A null msgs throws.
            m_MessageList = new List<string>(msgs);
        }        
        #endregion
    }
}
