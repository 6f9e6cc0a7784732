/*
 * Base and query request types built over a WmiService. Constructing any request connects to the
 * payload's namespace straight away, so connection failures surface from the constructor.
 * WmiSelectRequest turns the payload into a WQL SELECT in ExecuteQuery and opens an enumerator
 * over the results. OutputResult then walks that enumerator into reply objects. The calls must run
 * in the order constructor, ExecuteQuery, OutputResult, Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obrotro.WmiProxyPlugin
{
    class WmiRequest : IDisposable
    {
        private WmiService wmiService;
       

        /// <summary>
        /// The argument is the namespace path passed to ManagementScope.
        /// </summary>
        public WmiRequest(string namespaces)
        {
            this.wmiService = new WmiService();
            wmiService.Connect(namespaces);
        }

        public WmiService ServiceWmi 
        { 
            get { return wmiService; } 
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Holds the query enumerator between ExecuteQuery and OutputResult.
    /// </summary>
    class WmiSelectRequest : WmiRequest
    {
        private WmiObjectEnumerator wmiObjectEnumerator;
        private WmiProxySelectPayload SelectPayload;
        public WmiSelectRequest(WmiProxySelectPayload selectPayload)

            : base(selectPayload.Namespace)
        {
            SelectPayload = selectPayload;
        }

        public void ExecuteQuery()
        {
            WmiProxy.cdfTrace.TraceEntryExit("Executing the select query on Class " + SelectPayload.ClassName);
            StringBuilder sb = new StringBuilder();

            // A null or empty attribute list selects every property.
            if (SelectPayload.Attributes == null || SelectPayload.Attributes.Count() == 0)
            {
                sb.Append("SELECT * From " + SelectPayload.ClassName);
            }
            else
            {
                sb.Append("SELECT ");
                foreach (String attrib in SelectPayload.Attributes)
                {
                    sb.Append(attrib);
                    sb.Append(", ");
                }
                // For Attributes ["A","B"] the loop yields "SELECT A, B, ". Removing the single
                // character at Length-2 drops the last comma and leaves "SELECT A, B ", so
                // appending "From C" gives "SELECT A, B From C".
                sb.Remove(sb.Length - 2, 1);
                sb.Append("From ");
                sb.Append(SelectPayload.ClassName);
            }

            // When WhereClause is non-null, its text is appended verbatim after " Where ".
            if (SelectPayload.WhereClause != null)
            {
                sb.Append(" Where ");
                sb.Append(SelectPayload.WhereClause);
            }

            wmiObjectEnumerator = new WmiObjectEnumerator(ServiceWmi, sb.ToString());
            wmiObjectEnumerator.Start();
            WmiProxy.cdfTrace.TraceEntryExit("Execution of Select query is complete ");
        }

        /// <summary>
        /// Returns null if ExecuteQuery has not run. Otherwise it pulls items until Next returns
        /// null and records each instance's property map and full path.
        /// </summary>
        public List<WmiProxySelectReply> OutputResult()
        {
            List<WmiProxySelectReply> replyList = null;
            if(wmiObjectEnumerator!=null)
            {
                WmiObject wmiObject = wmiObjectEnumerator.Next();
                // Count was captured in Start, so the list is sized to the result set before
                // enumeration begins.
                replyList = new List<WmiProxySelectReply>(wmiObjectEnumerator.Count);

                while (wmiObject != null)
                {
                    WmiProxySelectReply reply = new WmiProxySelectReply();
                    reply.Result = wmiObject.Properties;
                    reply.InstancePath = wmiObject.Path;
                    replyList.Add(reply);
                    wmiObject = wmiObjectEnumerator.Next();
                }
            }
            return replyList;
        }
        /// <summary>
        /// The enumerator is disposed unconditionally, so this relies on ExecuteQuery having
        /// created it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(true);
            wmiObjectEnumerator.Dispose();
        }
    }
}
