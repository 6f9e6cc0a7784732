/*
 * Does the WMI work behind the proxy. WmiCallRequest locates the target class or instance, fills
 * the method's input parameters, invokes the method and gathers its output parameters.
 * WmiObjectEnumerator runs a query against a connected WmiService and turns each result into a
 * WmiObject snapshot through reflection. The DataContract classes at the end are the wire formats
 * that WmiProxy deserializes requests into and serializes replies from. All searches and method
 * objects use a 60-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Serialization;

namespace Obrotro.WmiProxyPlugin
{
    class WmiCallRequest : WmiRequest
    {
        private WmiProxyCallPayload callPayload;
        private ManagementClass managementClass;
        private ManagementObject managementObject;
        private ManagementBaseObject inputParam;
        private ManagementBaseObject outParams;
        private IDictionary<string, object> inputVariables;
        private System.TimeSpan timeout = new TimeSpan(0, 0, 60);

        /// <summary>
        /// Does all of its lookup work in the constructor, so a missing instance or method fails
        /// before DoMethodCall is ever reached.
        /// </summary>
        public WmiCallRequest(WmiProxyCallPayload callPayload)
            : base(callPayload.Namespace)
        {
            this.callPayload = callPayload;

            // An empty instance path means a static method on the class; otherwise the method runs
            // on the matching instance.
            if (String.IsNullOrEmpty(callPayload.InstancePath))
            {
                ManagementPath managementPath = new ManagementPath();
                managementPath.NamespacePath = callPayload.Namespace;
                managementPath.ClassName = callPayload.ClassName;

                managementClass = new ManagementClass(managementPath);
                managementClass.Options.Timeout = timeout;
                inputParam = managementClass.GetMethodParameters(callPayload.Method);
            }
            else
            {
                // Enumerates every instance of the class and compares each full path with the
                // requested one using ordinal, case-sensitive equality. The loop does not break,
                // so if two paths matched, the last would win.
                ManagementScope scope = new ManagementScope(callPayload.Namespace);
                SelectQuery query = new SelectQuery(callPayload.ClassName);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                searcher.Options.Timeout = timeout;
                ManagementObjectCollection moc = searcher.Get();
                bool isFound = false;
                foreach (ManagementObject instance in moc)
                {
                    if (instance.Path.Path.Equals(callPayload.InstancePath))
                    {
                        managementObject = instance;
                        isFound = true;
                    }
                }

                // A missing instance becomes a UserException, which WmiProxy reports as
                // ERROR_INVALID_DATA.
                if (!isFound)
                {
                    string errMsg = "Requested instance method is not found in the class.";
                    WmiProxy.cdfTrace.TraceErr(errMsg);
                    throw new UserException(errMsg);
                }

                managementObject.Options.Timeout = timeout;
                inputParam = managementObject.GetMethodParameters(callPayload.Method);
            }

            inputVariables = callPayload.callData;
            // Copying is skipped when inputParam is null. Otherwise every caller-supplied key is
            // written by name into the method's input parameters.
            if (inputParam != null)
            {
                foreach (string varName in inputVariables.Keys)
                {
                    inputParam[varName] = inputVariables[varName];
                }
            }
        }

        /// <summary>
        /// Invokes the exec statement.
        /// </summary>
        public bool DoMethodCall()
        {
            // Invokes on the class or the instance, using the same empty-path test as the
            // constructor, and keeps the output parameters for OutputResult.
            WmiProxy.cdfTrace.TraceEntryExit(" Calling the actual method in WMI Call ");
            try
            {
                if (String.IsNullOrEmpty(callPayload.InstancePath))
                {
                    outParams = managementClass.InvokeMethod(callPayload.Method, inputParam, null);
                }
                else
                {
                    outParams = managementObject.InvokeMethod(callPayload.Method, inputParam, null);
                }
            }
            catch (Exception exp)
            {
                WmiProxy.cdfTrace.TraceErr("Call method failed with the message : " + exp.Message);
                // Releases the output parameters and the class before rethrowing, so the caller
                // must not use this request afterwards.
                Dispose();
                throw;
            }
            WmiProxy.cdfTrace.TraceEntryExit("Sucessfully called the actual method in WMI Call ");
            return true;
        }

        /// <summary>
        /// Returns the execute output variables.
        /// </summary>
        public WmiCallResultSet OutputResult()
        {
            WmiCallResultSet resultSet = new WmiCallResultSet();
            // If there are no output parameters, an empty result set with a null returnCode is
            // returned.
            if (outParams != null)
            {
                foreach (PropertyData data in outParams.Properties)
                {
                    resultSet.outVariables.Add(data.Name, outParams[data.Name]);
                    // ReturnValue stays in outVariables and is also copied to returnCode; the name
                    // test is case-sensitive.
                    if (data.Name.Equals("ReturnValue"))
                    {
                        resultSet.returnCode = outParams[data.Name];
                    }
                }
            }
            return resultSet;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(true);
            if (outParams != null)
            {
                outParams.Dispose();
            }
            if (managementClass != null)
            {
                managementClass.Dispose();
            }
        }
    }
    /// <summary>
    /// A snapshot of one WMI instance: every property's value is copied by name at construction,
    /// with the instance's full path.
    /// </summary>
    class WmiObject
    {
        private string path;
        private Dictionary<string, object> properties = new Dictionary<string, object>();
        public WmiObject(ManagementObject obj)
        {
            foreach (PropertyData data in obj.Properties)
            {
                properties.Add(data.Name, obj[data.Name]);
            }

            path = obj.Path.Path;
        }

        public string Path
        {
            get
            {
                return path;
            }
        }

        public Dictionary<string, object> Properties
        {
            get
            {
                return properties;
            }
        }

    }
    /// <summary>
    /// A non-generic form fixed to WmiObject, which is what WmiSelectRequest stores.
    /// </summary>
    class WmiObjectEnumerator : WmiObjectEnumerator<WmiObject>
    {
       public WmiObjectEnumerator(WmiService wmiService, string wmiTable)
            : base(wmiService, wmiTable)
        {
        }
    }
    /// <summary>
    /// Lazily runs a query and yields T for each result. T must have a public constructor that
    /// takes a single ManagementObject. Start must succeed before Next or Count is used.
    /// </summary>
    class WmiObjectEnumerator<T> : IDisposable
    {
        private WmiService wmiService;
        private string query;
        private ManagementObjectSearcher searcher;
        private int count;
        private ManagementObjectCollection.ManagementObjectEnumerator enumerator;
        private System.TimeSpan timeout = new TimeSpan(0, 0, 60);

        public WmiObjectEnumerator(WmiService wmiService, string wmiQuery)
        {
            this.wmiService = wmiService;
            this.query = wmiQuery;
        }

        public int Count
        {
            get { return this.count; }
        }

        public bool Start()
        {
            WmiProxy.cdfTrace.TraceEntryExit("Starting the query");
            try
            {
                ObjectQuery Query = new ObjectQuery(query);
                searcher = new ManagementObjectSearcher(wmiService.Connection(), Query);
                searcher.Options.Timeout = timeout;
                ManagementObjectCollection objCollection = searcher.Get();
                // The count is read before the enumerator is taken, so callers can presize before
                // walking the results.
                count = objCollection.Count;
                enumerator = objCollection.GetEnumerator();
            }
            catch (Exception exp)
            {
                WmiProxy.cdfTrace.TraceErr(exp.Message);
                // Releases the searcher on failure and rethrows, so a failed Start leaves nothing
                // open.
                Dispose();
                throw;
            }
            WmiProxy.cdfTrace.TraceEntryExit("Query execution is complete");
            return true;
        }

        public T Next()
        {
            System.Reflection.ConstructorInfo ctor;
            try
            {
                if (enumerator.MoveNext())
                {
                    // locate the ctor that takes a ManagementObject
                    ctor = typeof(T).GetConstructor(new Type[] { typeof(ManagementObject) });

                    // Builds each T by reflection from the current ManagementObject; the
                    // constructor lookup is repeated on every call.
                    return (T)ctor.Invoke(new object[] { this.enumerator.Current });
                }

                // For reference types this returns null, which is the end-of-results signal
                // OutputResult loops on.
                return default(T);
            }
            catch
            {

                throw;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }
            if (searcher != null)
            {
                searcher.Dispose();
            }
        }
    }
   /// <summary>
   /// One query result: each property name maps to its value, plus the instance path.
   /// </summary>
   [DataContract]
    public class WmiProxySelectReply
    {
        public WmiProxySelectReply()
        {
            Result = new Dictionary<String, Object>();
        }

        [DataMember]
        public Dictionary<String, Object> Result { get; set; }


        [DataMember]
        public String InstancePath { get; set; }
    }
        /// <summary>
        /// Select request as sent by the caller; a null WhereClause and an empty Attributes list
        /// mean an unfiltered SELECT *.
        /// </summary>
        [DataContract]
    public class WmiSelectPayload
    {
        public WmiSelectPayload()
        {
            WhereClause = null;
            Attributes = new List<string>();
        }

        [DataMember]
        public List<String> Attributes { get; set; }

        [DataMember]
        public String WhereClause { get; set; }
    }

       /// <summary>
       /// Call request as sent by the caller; an empty InstancePath means a static call on the
       /// mapped class.
       /// </summary>
       [DataContract]
    public class WmiCallPayload
    {
        [DataMember]
        public Dictionary<String, Object> callData;
        [DataMember]
        public String InstancePath { get; set; }

        public WmiCallPayload()
        {
            callData = new Dictionary<String, Object>();
        }
    }

       /// <summary>
       /// Call result: every output parameter by name, with ReturnValue repeated in returnCode.
       /// </summary>
       [DataContract]
    public class WmiCallResultSet
    {
        [DataMember]
        public object returnCode;
        [DataMember]
        public Dictionary<string, object> outVariables = new Dictionary<string, object>();
    }
}
