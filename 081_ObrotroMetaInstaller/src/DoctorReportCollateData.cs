using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using System.Xml.Xsl;

using Obrotro.Console.Common;

using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    #region Supporting classes for parsing test results.

    /// <summary>
    /// Pairs a built Test element with its status so the elements can be sorted by status before
    /// they are attached to the report root.
    /// </summary>
    class TestNode
    {
        internal TestNode(XmlElement element, TestResultStatus result)
        {
            _element = element;
            ResultStatus = result;
        }

        internal XmlElement Element { get { return _element; } }
        internal TestResultStatus ResultStatus { get; set; }

        private readonly XmlElement _element;
    }

    /// <summary>
    /// Class contains the definition of a Mirage test.
    /// </summary>
    public class TestDefinition
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string InteractionModel { get; set; }
        public string TargetObjectType { get; set; }
        internal List<string> TestSuitIds { get { return _testSuitIds; } }
        public string TestId { get; set; }
        public string TestScope { get; set; }

        private List<string> _testSuitIds = new List<string>();
    }

    /// <summary>
    /// Class contains the results of a Mirage test run on a component
    /// </summary>
    public class TestComponentResult
    {
        public string Severity { get; set; }
        public string Action { get; set; }
        public string Explanation { get; set; }
        public string ServiceSource { get; set; }
        public string IssueId { get; set; }
    }

    /// <summary>
    /// Class contains the results of a Mirage test run on a component
    /// </summary>
    public class TestComponent
    {
        private List<TestComponentResult> _testComponentResults;

        /// <summary>
        /// The ID of the test that was run
        /// </summary>
        public string TestId { get; set; }

        /// <summary>
        /// The list of results of running a Mirage test on a component
        /// </summary>
        public IList<TestComponentResult> TestComponentResults
        {
            get
            {
                // Created on first access, so the property never returns null.
                _testComponentResults = _testComponentResults ?? new List<TestComponentResult>();
                return _testComponentResults;
            }
        }

        /// <summary>
        /// The start time of the test run on the component
        /// </summary>
        public string TestComponentStartTime { get; set; }

        /// <summary>
        /// The end time of the test run on the component
        /// </summary>
        public string TestComponentEndTime { get; set; }

        /// <summary>
        /// The endpoint of FD that the test was run on
        /// </summary>
        public string TestComponentEndpoint { get; set; }

        /// <summary>
        /// The overall status of the mirage test run on the component
        /// </summary>
        public string TestComponentStatus { get; set; }

        /// <summary>
        /// The name of the FD the test was run on
        /// </summary> 
        public string TestComponentTarget { get; set; }
    }

    /// <summary>
    /// Class contains the results of a Mirage test
    /// </summary>
    public class TestTask
    {
        private List<TestResult> _testResults;

        /// <summary>
        /// The results of a Mirage test across the site
        /// </summary>
        public IList<TestResult> TestResults
        {
            get
            {
                _testResults = _testResults ?? new List<TestResult>();
                return _testResults;
            }
        }

        /// <summary>
        /// Task Status
        /// </summary>
        public string Status { get; set; }

        public int? CompletedTests { get; set; }
    }

    /// <summary>
    /// Class contains the results of a Mirage test
    /// </summary>
    public class TestResult
    {
        private List<TestComponent> _testComponents;

        /// <summary>
        /// The target object on which the test is run
        /// </summary>
        public object TargetObject { get; set; }

        /// <summary>
        /// The overall test result for the test across the site
        /// </summary>
        public string TestComponentStatus { get; set; }

        /// <summary>
        /// The list of test results for running a Mirage test on a component
        /// </summary>
        public IList<TestComponent> TestComponents
        {
            get
            {
                _testComponents = _testComponents ?? new List<TestComponent>();
                return _testComponents;
            }
        }

        /// <summary>
        /// The start time of the test
        /// </summary>
        public string TestStartTime { get; set; }

        /// <summary>
        /// The end time of the test
        /// </summary>
        public string TestEndTime { get; set; }

        /// <summary>
        /// The ID of the test that was run
        /// </summary>
        public string TestId { get; set; }

        /// <summary>
        /// The scope of the test that was run
        /// </summary>
        public string TestScope { get; set; }

        /// <summary>
        /// The CDF target service of the test that was run
        /// </summary>
        public string TestServiceTarget { get; set; }

        public TestResultStatus ResultStatus { get; set; }

        /// <summary>
        /// Always succeeds with an empty result and ignores rawResults.
        /// </summary>
        public static bool TryParse(string rawResults, out TestResult testResult)
        {
            testResult = new TestResult();
            return true;
        }
    }
    #endregion

    /// <summary>
    /// Class to collate XML data from Environment test results.
    /// </summary>
    public static class EnvTestHtmlReportHelper
    {
        /// <summary>
        /// Constructs a summary report of the environmental test improvements
        /// </summary>
        /// <param name="testResultsDictionary">Test results from MirageMgmt.exe</param>
        public static void ConstructTestReport(Dictionary<TestDefinition, List<TestResult>> testResultsDictionary)
        {
            // The XML is built in memory first and then written as HTML through the XSLT. Nothing
            // is written if building the XML throws.
            TransformReportXml(CreateReportXml(testResultsDictionary));
        }

        public static string LocalizeResult(TestResultStatus result)
        {
            switch (result)
            {
                case TestResultStatus.Warnings:
                    return Resources.TestReport_Status_Warnings;
                case TestResultStatus.NotRun:
                    return Resources.TestReport_Status_NotRun;
                case TestResultStatus.Successful:
                    return Resources.TestReport_Status_Successful;
                // Any status other than Warnings, NotRun or Successful is shown as Failed.
                default:
                    return Resources.TestReport_Status_Failed;
            }
        }

        static XmlDocument CreateReportXml(Dictionary<TestDefinition, List<TestResult>> testResultsDictionary)
        {
            var doc = new XmlDocument();

            var root = doc.CreateElement("TestResultData");
            doc.AppendChild(root);

            root.SetAttribute("mainTitle", Resources.TestReport_MainTitle);
            root.SetAttribute("createdBy", string.Format(CultureInfo.CurrentCulture, Resources.TestReport_CreatedBy, Environment.UserName));
            root.SetAttribute("reportTime", DateTime.Now.ToString(CultureInfo.CurrentCulture));
            root.SetAttribute("testNameHdr", Resources.TestReport_TestName);
            root.SetAttribute("dateTimeHdr", Resources.TestReport_DateTime);
            root.SetAttribute("testResultHdr", Resources.TestReport_TestResult);
            root.SetAttribute("controllersHdr", Resources.TestReport_ListOfControllers);
            root.SetAttribute("serviceHdr", Resources.TestReport_TargetService);
            root.SetAttribute("runOnSiteHdr", Resources.TestReport_RunOnSite);

            var nodes = new List<TestNode>();
            foreach (var browserTest in testResultsDictionary)
            {
                var testDef = browserTest.Key;
                var testResults = browserTest.Value;

                // A test definition with an empty result list is left out of the report, because
                // Any returns false.
                if (testResults.Any())
                {
                    var results = testResults;
                    var description = testDef.Description;
                    // Only the first result's scope decides the layout. A missing scope counts as
                    // not ServiceInstance.
                    var isServiceInstance = (results.FirstOrDefault()?.TestScope ?? string.Empty) == "ServiceInstance";

                    var node = GetTestNode(results, doc, testDef.TestId, description, isServiceInstance);
                    if (node != null) nodes.Add(node);
                }
            }

            // OrderBy is stable, so tests with the same status keep their dictionary order. The
            // order between statuses follows the TestResultStatus enum values.
            foreach (var e in nodes.OrderBy(t => t.ResultStatus).Select(t => t.Element))
                root.AppendChild(e);

            return doc;
        }

        static TestNode GetTestNode(List<TestResult> testResults, XmlDocument doc, string shortName, string description, bool isServiceInstance)
        {
            // Only the first TestResult is used for the date, service and result. Any other
            // results in the list are ignored.
            var result = testResults?.FirstOrDefault();
            if (result == null)
                return null;

            var testElm = doc.CreateElement("Test");
            testElm.SetAttribute("shortName", shortName);
            testElm.SetAttribute("description", description);
            testElm.SetAttribute("dateTime", result.TestEndTime);
            testElm.SetAttribute("service", result.TestServiceTarget);
            testElm.SetAttribute("result", LocalizeResult(result.ResultStatus));

            //only roll in list of controllers if we have service instance test cases            

            var comps = result.TestComponents;
            if (isServiceInstance)
            {
                // The ?. check does not cover null entries inside comps; a null component would
                // throw here.
                testElm.SetAttribute("controllers", comps?.Select(x => x.TestComponentTarget).ToList().ValuesAsString(true) ?? string.Empty);
            }
            else //otherwise it's the file server check which is run in BSMS
            {
                testElm.SetAttribute("testRunOnSite", "true");
            }

            // Details are added for both layouts. Only service-instance tests get a per-detail
            // controller target.
            foreach (var component in comps)
            {
                AddDetails(component, testElm, doc, isServiceInstance, result.ResultStatus);
            }

            return new TestNode(testElm, result.ResultStatus);
        }

        static void AddDetails(TestComponent component, XmlNode node, XmlDocument doc, bool showControllerName, TestResultStatus componentResult)
        {
            var results = component?.TestComponentResults;
            if (results == null || !results.Any())
                return;

            foreach (var result in results)
            {
                var detailElm = doc.CreateElement("Detail");
                node.AppendChild(detailElm);

                // The NotRun status of the whole test takes priority over each detail's own
                // severity.
                if (componentResult == TestResultStatus.NotRun) //Not Run will override whatever value is in TestComponentResults TestComponentStatus
                {
                   //TestComponentStatus is set to Successful. To ensure the test is reported as Not Run, explicitly set the value.
                    detailElm.SetAttribute("severity", TestResultStatus.NotRun.ToString());
                }
                else
                {
                    detailElm.SetAttribute("severity", result.Severity);
                }
                detailElm.SetAttribute("action", result.Action);
                detailElm.SetAttribute("explanation", result.Explanation);
                detailElm.SetAttribute("serviceSource", result.ServiceSource);

                if (showControllerName)
                    detailElm.SetAttribute("target", string.Format(CultureInfo.CurrentCulture, Resources.TestReport_Controller, component.TestComponentTarget));
            }
        }

        static void TransformReportXml(XmlDocument doc)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            var currentPath = System.IO.Path.GetDirectoryName(assembly.Location);
            // GetDirectoryName returns null for a root path. That case is turned into an explicit
            // exception rather than a failure later in Combine.
            if (currentPath == null)
                throw new System.IO.DirectoryNotFoundException(assembly.Location);

            var xsltFilePath = System.IO.Path.Combine(currentPath, "ObrotroEnvTestReport.xslt");
            // The report always has the same file name, so each run overwrites the previous
            // report.
            var reportPath = System.IO.Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html");

            //Transform
            XslCompiledTransform xct = new XslCompiledTransform();
            // The stylesheet must sit next to the executing assembly; Load throws if it is
            // missing.
            xct.Load(xsltFilePath);
            //return result in htmlFilePath in MetaInstaller Log folder
            using (XmlWriter writer = XmlWriter.Create(reportPath, xct.OutputSettings))
            {
                xct.Transform((IXPathNavigable)doc, null, writer);
            }
        }
    }

    /// <summary>
    /// Progress model that contains the progress of the Mirage test being run
    /// </summary>
    public class EnvTestProgressModel
    {
        /// <summary>
        /// The number of tests currently being run
        /// </summary>
        public int TestsAvailable { get; set; }

        /// <summary>
        /// The number of tests that have completed
        /// </summary>
        public int TestsCompleted { get; set; }

        /// <summary>
        /// The number of tests not run
        /// </summary>
        public int TestsNotRun { get; set; }

        /// <summary>
        /// The number of tests that have completed successfully
        /// </summary>
        public int TestsSucceeded { get; set; }

        /// <summary>
        /// The number of tests that have failed
        /// </summary>
        public int TestsFailed { get; set; }

        /// <summary>
        /// The number of tests that have warnings
        /// </summary>
        public int TestsWithWarnings { get; set; }
    }
}
