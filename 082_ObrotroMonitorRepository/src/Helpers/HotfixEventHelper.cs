using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.InterService.BrokerApi;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.HotfixInventory;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using ChangeType = Obrotro.Monitor.Model.Enums.HotfixChangeType;

namespace Obrotro.Monitor.Repository.Helpers
{
    public static class HotfixEventHelper
    {
        public const string MonitorPlugin = "MonitorVdaPlugin";

        private const string URL_ARTICLE_BASE_FORMAT = "/article/{0}";

        private const string URL_SCHEME = "http";
        private const string URL_SERVER = "support.vendor.example";

        /// <summary>
        /// Checks entities tracked but not yet saved first, so a machine hashed earlier in the same
        /// batch is found before going to the database.
        /// </summary>
        public static Machine FindMachineWithHash(DatabaseContext context, string hashKey)
        {
            // We cannot use method 'Find' inside a filter query, because the Lambda expression will break it into separate queries for execution,
            // and each can be 'fatal'.  Use 'Find' wherever the source is an 'in-memory' array - since the query breakdown will be avoided.

            var machine = context.Set<Machine>().Local.FirstOrDefault(mfl => mfl.Hash == hashKey);

            if (null == machine)
            {
                machine = context.Set<Machine>().FirstOrDefault(mfl => mfl.Hash == hashKey);
            }

            return machine;
        }

        public static Hotfix CreateHotfix(DatabaseContext context, Guid hotfixGuid, string hotfixName)
        {
            var hotfix = new Hotfix()
            {
                Id = hotfixGuid,
                Name = hotfixName
            };

            context.Hotfixes.Add(hotfix);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Created new hotfix from creation event for hotfix id: {0}", hotfixGuid);
            return hotfix;
        }

        /// <summary>
        /// The log is added without CurrentState set here; callers that need it to count as current
        /// set CurrentState themselves.
        /// </summary>
        public static MachineHotfixLog CreateMachineHotfix(DatabaseContext context, Guid hotfixGuid, Machine machine)
        {
            var machineHotfixLog = new MachineHotfixLog()
            {
                ChangeType = (int)ChangeType.Added,
                HotfixId = hotfixGuid,
                MachineId = machine.Id
            };
            context.MachineHotfixLogs.Add(machineHotfixLog);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Created new machine-hotfix history from creation event for machinehotfixlog id: {0},{1}", machine.Id, hotfixGuid);
            return machineHotfixLog;
        }

        /// <summary>
        /// This method should be only called when the machine hash changes, we create a new machine hotfix log, set 'Added' for the change type
        /// </summary>
        private static void UpdateHotfixHistoryForMachine(DatabaseContext context, IList<Guid> newHotfixGuids, Machine machine)
        {
            // Get all the currently latest hotfixes on this machine
            var currentHotfixes =
                context.Set<MachineHotfixLog>()
                        .Where(hfh => hfh.MachineId == machine.Id && hfh.CurrentState == true)
                        .Select(hf => hf.HotfixId)
                        .ToList();


            // Hotfixes that were removed
            var removedHotfixes = currentHotfixes.Except(newHotfixGuids).ToList();

            // Hotfixes that were added
            var addedHotfixes = newHotfixGuids.Except(currentHotfixes).ToList();


            // -------------------------------- Removed hotfixes -----------------------------
            foreach (var hotfixGuid in removedHotfixes)
            {
                // This matches the query that built currentHotfixes, so a row is normally found;
                // the create branch only covers a row that disappeared in between.
                var lastHotfixLog = context.Set<MachineHotfixLog>().FirstOrDefault(mhf => mhf.HotfixId == hotfixGuid && mhf.MachineId == machine.Id && mhf.CurrentState == true);

                if (lastHotfixLog == null) // This scenario won't happen, since removed hotfixes are determined based on how the current hotfixes of this machine log
                {
                    lastHotfixLog = CreateMachineHotfix(context, hotfixGuid, machine);
                }

                // Removal closes the current row instead of deleting it, so the row stays as
                // history with CurrentState false.
                lastHotfixLog.ChangeType = (int)ChangeType.Removed;     //"Removed"
                lastHotfixLog.ModifiedDate = DateTime.UtcNow;

                // Set the record as history
                lastHotfixLog.CurrentState = false;
            }


            // -------------------------------- Added hotfixes ----------------------------
            foreach (var hotfixGuid in addedHotfixes)
            {
                //No need to check if the record exists, since the added hotfixes are determined based on the current hotfixes for this machine
                //Create a new hotfix history log
                var newHotfix = CreateMachineHotfix(context, hotfixGuid, machine);

                newHotfix.ChangeType = (int)ChangeType.Added;     // "Added"
                newHotfix.CurrentState = true;

                newHotfix.HotfixId = hotfixGuid;
            }
        }

        /// <summary>Gets the hotfixes from hash.</summary>
        /// <param name="isHotfixRetrievalSuccessful">Indicates whether you can consider hotfix retrieval as success or not if the method doesn't return the desired hotfix records</param>
        /// <param name="workerSid">The worker SID.</param>
        /// <param name="hashKey">The hash key used to calculate hotfixes of a machine.</param>
        /// <param name="dbContext">The database context.</param>
        /// <returns>Null or an empty list if the hotfixes are not available. Otherwise list of hotfix records</returns>
        internal static IEnumerable<IHotfixRecord> GetHotfixesFromHash(out bool isHotfixRetrievalSuccessful, string workerSid, string hashKey, DatabaseContext dbContext)
        {
            List<HotfixRecord> hotfixRecords = null;
            isHotfixRetrievalSuccessful = true;
            try
            {
                // The hash key is sent as UTF-8 bytes; the property goes through ASCIIEncoding but
                // resolves to Encoding.UTF8.
                byte[] byteArrayPayload = ASCIIEncoding.UTF8.GetBytes(hashKey);
                SynchronousMachineCommandResponse commandResponse = null;
                try
                {
                    if (VirtualSiteManager.Initialized)
                    {
                       commandResponse = ((VirtualSiteBrokerClient)dbContext.VirtualSiteContext.VirtualSiteBrokerClient).SynchronousMachineCommand(workerSid, MonitorPlugin, "CollectHotfixInformation", byteArrayPayload);
                    }
                    else
                    {
                        commandResponse = BrokerClient.SynchronousMachineCommand(workerSid, MonitorPlugin, "CollectHotfixInformation", byteArrayPayload);
                    }

                    // Any status other than Success, compared without regard to case, counts as a
                    // failed retrieval so the machine gets retried.
                    if (string.Compare(commandResponse.Status, SuccessStatus.Success.ToString(), StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed at obtaining hotfix details for hash '{0}'.", hashKey);
                        isHotfixRetrievalSuccessful = false;
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Error obtaining hotfix details for hash '{0}'. Error details: {1}", hashKey, ex.ToString());
                    isHotfixRetrievalSuccessful = false;
                    return null;
                }

                // A successful command with empty data leaves the result null, and that still
                // counts as success, which means no hotfixes.
                if (commandResponse != null)
                {
                    byte[] responseData = commandResponse.CommandResponseData;
                    if (responseData != null && responseData.Length > 0)
                    {
                        VdaHotfixData result = VdaEventPayload.StringToVdaPayload(StreamConversion.UnzipBytePayloadToString(commandResponse.CommandResponseData)) as VdaHotfixData;
                        hotfixRecords = result?.HotfixData;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Error obtaining hotfix details for hash '{0}'. Error details: {1}", hashKey, ex.ToString());
                isHotfixRetrievalSuccessful = false;
                hotfixRecords = null;
            }
            
            return hotfixRecords;
        }

        /// <summary>
        /// Creates the hotfixes if not found.
        /// </summary>
        /// <param name="isHotFixRetrievalSuccessful">Indicates whether you can consider hotfix retrieval as success or not if the method doesn't return the desired hotfix records.</param>
        /// <param name="dbContext">The database context.</param>
        /// <param name="workerSid">The worker SID.</param>
        /// <param name="hashKey">The hash key used to calculate hotfixes of a machine.</param>
        /// <param name="hotfixes">The hotfixes.</param>
        /// <returns>List of hotfix Guids associated with the machine. Returns null if unable to retrieve hotfixes</returns>
        private static List<Guid> FindOrCreateHotfixesForMachine(out bool isHotFixRetrievalSuccessful, DatabaseContext dbContext, string workerSid, string hashKey, IEnumerable<IHotfixRecord> hotfixes)
        {
            List<Guid> hotfixGuids = null;
            isHotFixRetrievalSuccessful = true;
            // Find whether there is another machine with the same hash.
            // If so, reference the hotfixes that are there in that machine.
            var machineWithSameHash = FindMachineWithHash(dbContext, hashKey);
            // Machines with the same hash are taken to have the same hotfixes, so the current list
            // is copied from the matching machine instead of asking this machine.
            if (null == machineWithSameHash)
            {
                // Another machine with the same hash is not there in the database, create new hotfixes recounds with the hotfixes passed in
                if (hotfixes == null)
                {
                    hotfixes = GetHotfixesFromHash(out isHotFixRetrievalSuccessful, workerSid, hashKey, dbContext);
                    if (isHotFixRetrievalSuccessful == false)
                    {
                        return null;
                    }
                }
                if (hotfixes != null)
                {
                    // Materialised once because the sequence is walked twice, once for inserts and
                    // once for the Guid list.
                    var newHotfixArray = hotfixes as IHotfixRecord[] ?? hotfixes.ToArray();

                    //=====================Group all the newHotfixes into Hotfix data===================================

                    foreach (var newHotfix in newHotfixArray)
                    {
                        // This cast throws if a record is some other IHotfixRecord implementation;
                        // ProcessHotfix's catch then logs it and the machine is left unchanged.
                        var hotfixRecord = (HotfixRecord)newHotfix;
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("machineSid : {0}, hotfixName = {1}", workerSid, hotfixRecord.HotfixName);

                        // Check if the package guid already exists; Find looks in the context's local cache
                        // before querying the database
                        var foundHotfix = dbContext.Set<Hotfix>().Find(hotfixRecord.HotfixPackageGuid);

                        //Wasn't there, let's insert it
                        if (null == foundHotfix)
                        {
                            var newHotfixEntity = CreateHotfix(dbContext, hotfixRecord.HotfixPackageGuid, hotfixRecord.HotfixName);
                            newHotfixEntity.Article = GetArticleUrlFromArticle(hotfixRecord.HotfixArticle);
                            newHotfixEntity.FileFormat = hotfixRecord.HotfixFileFormat;
                            newHotfixEntity.FileName = hotfixRecord.HotfixFileName;
                            newHotfixEntity.Name = hotfixRecord.HotfixName;
                            newHotfixEntity.Version = hotfixRecord.HotfixVersion;
                            newHotfixEntity.ComponentName = hotfixRecord.HotfixTargetComponent;
                            newHotfixEntity.ComponentVersion = hotfixRecord.HotfixTargetComponentVersion;
                            newHotfixEntity.ArticleName = hotfixRecord.HotfixArticle;
                        }
                    }


                    //=====================Create hotfix history for each hotfix========================================
                    hotfixGuids = newHotfixArray.Select(nhf => nhf.HotfixPackageGuid).ToList();
                }
            }
            else
            {
                // Another machine with the same hash exists copy the same hotfixes in list to keep the relationship between hotfix and machine
                // retrieves all the machines which has the same hash code (they will have the same hotfix items)
                hotfixGuids =
                    dbContext.Set<MachineHotfixLog>().Where(mhf => mhf.MachineId == machineWithSameHash.Id && mhf.CurrentState == true).Select(hf => hf.HotfixId).
                              ToList();
            }

            return hotfixGuids;
        }

        /// <summary>
        /// Returns an empty string for a null or empty name; port -1 leaves the default port out of
        /// the URL.
        /// </summary>
        public static string GetArticleUrlFromArticle(string articleName)
        {
            string articleUrl = string.Empty;

            if(!string.IsNullOrEmpty(articleName))
            {
                string path = string.Format(CultureInfo.InvariantCulture, URL_ARTICLE_BASE_FORMAT, articleName);

                articleUrl = new UriBuilder(URL_SCHEME, URL_SERVER, -1, path).Uri.ToString();

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Url for article '{0}' is '{1}'", articleName, articleUrl);
            }

            return articleUrl;
        }

        /// <param name="isHotFixRetrievalSuccessful">Indicates whether you can consider hotfix retrieval as success or not if the method doesn't return the desired hotfix records</param>
        internal static void ProcessHotfix(out bool isHotFixRetrievalSuccessful, DatabaseContext dbContext, DateTime detectionTime, string workerSid, string hashKey, MachineRole machineRole, IEnumerable<IHotfixRecord> hotfixes = null)
        {
            isHotFixRetrievalSuccessful = true;
            // A null hash is rejected, while an empty or whitespace hash is valid and means the
            // machine reported no hash.
            if (hashKey == null || String.IsNullOrWhiteSpace(workerSid))
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Unexpected input parameters values to ProcessHotfix: hashKey: '{0}', workerSid: '{1}'", hashKey == null ? "NULL" : hashKey, workerSid == null ? "NULL or Empty" : workerSid);
                return;
            }
            // Hash not provided, hotfixes not retrieved, the current hotfix on vda will be empty
            if (!String.IsNullOrWhiteSpace(hashKey))
            {
                try
                {
                    List<Guid> hotfixGuids = null;
                    // Hash provided, but hotfix not found in event raised, retrieve hotfix and for that hash
                    // Find hotfix guids list, for the hash passed
                    hotfixGuids = FindOrCreateHotfixesForMachine(out isHotFixRetrievalSuccessful, dbContext, workerSid, hashKey, hotfixes);
                    if (!isHotFixRetrievalSuccessful)
                    {
                        return;
                    }

                    // Find if the machine exists?
                    var foundMachine = EventUploadHelper.FindOrCreateMachine(dbContext, workerSid, null, null, detectionTime, machineRole);

                    if (null != foundMachine)
                    {
                        // The hash is stored so later machines with the same hash can copy this
                        // machine's hotfix list.
                        foundMachine.Hash = hashKey;

                        UpdateHotfixHistoryForMachine(dbContext, hotfixGuids ?? new List<Guid>(), foundMachine);
                    }
                    else
                    {
                        TypeResolver<IMonitorEvents>.Instance.RaiseDataNotFoundError("machine", workerSid);
                    }
                }
                catch (Exception ex)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Error obtaining hotfix details for hash '{0}'. Error details: {1}", hashKey, ex.ToString());
                }
            }
            else
            {
                var foundMachine = EventUploadHelper.FindMachine(dbContext, workerSid);
                if (null == foundMachine)
                {
                    // A machine first seen without a hash is only created; no hotfix history is
                    // written for it.
                    foundMachine = EventUploadHelper.FindOrCreateMachine(dbContext, workerSid, null, null, detectionTime, machineRole);
                    foundMachine.Hash = hashKey;
                    foundMachine.CreatedDate = detectionTime;
                    foundMachine.ModifiedDate = detectionTime;
                }
                else
                {
                    // For a known machine with no hash, the supplied hotfixes (or none) replace
                    // its current list, so any hotfixes left out are marked removed.
                    foundMachine.Hash = string.Empty;
                    List<Guid> hotfixGuids = hotfixes != null
                        ? hotfixes.Select(h => h.HotfixPackageGuid).ToList()
                        : new List<Guid>();

                    UpdateHotfixHistoryForMachine(dbContext, hotfixGuids, foundMachine);
                }
            }
        }
    }
}
