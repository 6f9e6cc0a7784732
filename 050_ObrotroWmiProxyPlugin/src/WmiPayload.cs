/*
 * Server-side descriptions of a WMI request. The namespace, class and method come from the XML
 * mapping. The where clause, attribute list, call arguments and instance path are copied in per
 * request from the caller's payload.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.WmiProxyPlugin
{
    public class WmiProxySelectPayload
    {
        public String Namespace { get; set; }

        public String ClassName { get; set; }

        public List<String> Attributes { get; set; }

        public String WhereClause { get; set; }

        public WmiProxySelectPayload()
        {
            WhereClause = null;
            Namespace = null;
            ClassName = null;
            Attributes = new List<string>();
        }
    }

  
    public class WmiProxyCallPayload
    {
        public String Namespace { get; set; }

        public String ClassName { get; set; }

        public String Method { get; set; }

        /// <summary>
        /// Maps argument names to values; WmiCallRequest assigns each key into the method's input
        /// parameters.
        /// </summary>
        public Dictionary<String, Object> callData;

        public String InstancePath { get; set; }

        public WmiProxyCallPayload()
        {
            Method = null;
            Namespace = null;
            ClassName = null;
            callData = new Dictionary<string, object>();
        }
    }
}
