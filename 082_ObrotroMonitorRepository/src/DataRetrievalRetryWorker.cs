using System;
using System.Reflection;
using System.Threading;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Service that retries retrieving Hotfix data and uploading it to sites database
    /// </summary>
    public class DataRetrievalRetryWorker
    {
        #region Members
        // Configurable parameters
        private static int _defaultRetryCount = 3;
        /// <summary>
        /// These values are static, so each constructor call replaces them for every instance.
        /// </summary>
        private static TimeSpan _defaultRetrySpan = new TimeSpan(0, 30, 0);

        #endregion

        #region Fields
        /// <summary>
        /// singleton instance of DataRetrievalRetryWorker
        /// </summary>
        private static DataRetrievalRetryWorker _instance = null;

        private static object _lockObject = new object();

        /// <summary>
        /// Gets the instance of DataRetrievalRetryWorker.
        /// </summary>
        public static DataRetrievalRetryWorker Instance
        {
            get
            {
                // Use thread safe singleton
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new DataRetrievalRetryWorker();
                        // The constructor has already loaded these values, so this second call
                        // reads the same global configuration again.
                        SetDefaultValues();
                    }
                    return _instance;
                }
            }
        }

        public DataRetrievalRetryWorker()
        {
            SetDefaultValues();
            _virtualSiteContext = null;
        }

        public DataRetrievalRetryWorker(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // This instance's site configuration overwrites the shared static retry values that
            // the singleton also uses.
            SetDefaultValues(virtualSiteContext);
            _virtualSiteContext = virtualSiteContext;
        }

        /// <summary>
        /// Current site context.
        /// </summary>
        private MonitorVirtualSiteContextBase _virtualSiteContext { get; }

        /// <summary>
        /// Default TimeSpan to wait before a retry.
        /// </summary>
        public static TimeSpan DefaultRetrySpan
        {
            get { return _defaultRetrySpan; }
        }
        #endregion

        private static void SetDefaultValues()
        {
            IMonitorSystemConfiguration configuration = MonitorSystemConfiguration.GetInstance();
            _defaultRetryCount = configuration.HotfixRetryCount;
            _defaultRetrySpan = new TimeSpan(0, configuration.HotfixRetrySpanMinutes, 0);
        }

        private static void SetDefaultValues(MonitorVirtualSiteContextBase virtualSiteContext)
        {
            IMonitorSystemConfiguration configuration = virtualSiteContext.MonitorSystemConfiguration;
            _defaultRetryCount = configuration.HotfixRetryCount;
            _defaultRetrySpan = new TimeSpan(0, configuration.HotfixRetrySpanMinutes, 0);
        }

        /// <summary>
        /// Retrieve hotfix data from appliance database and upload it to sites database if hotfix is not in the site
        /// </summary>
        /// <param name="state"> hashkey for the VDAs </param>
        public void RetryVdaHotfixRetrieval(object state)
        {
            int retryAttempt = 0;
            try
            {
                // The cast runs before the null test, so only a null state reaches the following
                // line; a payload of another type throws and goes to the catch.
                if (state is int) retryAttempt = (int)state;
                HotfixRetryData<VdaHashKey> hashKeyList = (HotfixRetryData<VdaHashKey>)state;
                retryAttempt = (state == null) ? 0 : hashKeyList.RetryAttempt;
                var databasePresent = VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured;
                // While attempts remain, the payload is handed to the helper along with the
                // attempt number it has reached.
                if (databasePresent && retryAttempt < _defaultRetryCount)
                {
                    retryAttempt++;
                    // This context is created here and not disposed in this method.
                    var vdaUploadHelper = new VdaUploadHelper(DatabaseContext.DatabaseContextCreator(_virtualSiteContext));
                    vdaUploadHelper.ProcessVdaHotfixHash(hashKeyList.HashkeyList, retryAttempt);
                }
                //if all retries are failed, log the error. retry attempt is >= the default retry count
                else if (retryAttempt >= _defaultRetryCount)
                {
                    foreach (VdaHashKey hashKey in hashKeyList.HashkeyList)
                    {
                        StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Failed in {0} attempts to obtain hotfix from Machine with sid: {1}", _defaultRetryCount, hashKey.workerSid);
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());

                // Apply retry
                if (retryAttempt < _defaultRetryCount)
                {
                    retryAttempt++;
                    // The payload is scheduled again with the new count. A state without a payload
                    // is scheduled as the bare count, which the start of this method reads.
                    var retryData = state as HotfixRetryData<VdaHashKey>;
                    if (retryData != null) retryData.RetryAttempt = retryAttempt;
                    MonitorScheduler.Instance.Schedule(RetryVdaHotfixRetrieval, (object)retryData ?? retryAttempt, _defaultRetrySpan);
                }
            }

        }

        /// <summary>
        /// Retrieve hotfix data for controllers from appliance database and save it to site's database
        /// </summary>
        /// <param name="state">controller payload</param>
        public void RetryControllerHotfixRetrieval(object state)
        {
            int retryAttempt = 0;
            try
            {
                // As for machines: the cast precedes the null test, and a wrong payload type lands
                // in the catch.
                if (state is int) retryAttempt = (int)state;
                HotfixRetryData<ControllerHotfixInfoPayload> hashKeyList = (HotfixRetryData<ControllerHotfixInfoPayload>)state;
                retryAttempt = (state == null) ? 0 : hashKeyList.RetryAttempt;

                var databasePresent = VirtualSiteManager.Initialized ? _virtualSiteContext.IsConnectionStringConfigured : DatabaseContext.IsConfigured;
                if (databasePresent && retryAttempt < _defaultRetryCount)
                {
                    retryAttempt++;
                    ControllerUploadHelper controllerUploadHelper = new ControllerUploadHelper(DatabaseContext.DatabaseContextCreator(_virtualSiteContext));
                    controllerUploadHelper.ProcessControllerHotfixInfo(hashKeyList.HashkeyList,retryAttempt);
                }
                //if all retries are failed, log the error. retry attempt is >= the default retry count
                else if (retryAttempt >= _defaultRetryCount)
                {
                    foreach (ControllerHotfixInfoPayload controllerHashkey in hashKeyList.HashkeyList)
                    {
                        StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Failed in {0} attempts to obtain hotfix from Machine with sid: {1}", _defaultRetryCount, controllerHashkey.MachineSid);
                    }
                }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataManagementLogSourceFactory>.TraceErr("Error running {0}. {1}", MethodBase.GetCurrentMethod().Name, e.ToString());

                // Apply retry
                if (retryAttempt < _defaultRetryCount)
                {
                    retryAttempt++;
                    // As for machines: the payload is scheduled again with the new count, or the
                    // bare count when there is no payload.
                    var retryData = state as HotfixRetryData<ControllerHotfixInfoPayload>;
                    if (retryData != null) retryData.RetryAttempt = retryAttempt;
                    MonitorScheduler.Instance.Schedule(RetryControllerHotfixRetrieval, (object)retryData ?? retryAttempt, _defaultRetrySpan);
                }
            }

        }
    }
}
