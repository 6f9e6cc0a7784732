/*
 * Pushes App-V client settings that arrive as delimited strings to the AppV service, and reads the
 * VDA's OS-persistence flag from WMI. UpdatePublishingServer parses each server entry into the
 * shared publishingServerList. The collection overload of AddPublishingServer then asks the
 * service to remove every server and sends one add request per entry through AppVService's
 * broker-agent pipe. AddClientPackages passes each non-empty start-detail string to
 * AddClientPackage, which hands the whole string to the service and turns an Error response into
 * AddClientPackageException. Each method logs its entry and exit around the work, and failures are
 * logged before they are rethrown or wrapped.
 */
using Obrotro.VirtApp.Vda.Common;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Text;

namespace Obrotro.VirtApp.Vda.Plugin
{
    public static class VirtAppClientConfig
    {
        /// <summary>
        /// Publishing Server List
        /// </summary>
        private static Collection<string> publishingServerList = new Collection<string>();
        
        /// <summary>
        /// Support temp and tmp.
        /// </summary>
        private const string TempFolderNameTemp = "TEMP";
        private const string TempFolderNameTmp = "TMP";

        /// <summary>
        /// Checks if OS changes are configured to be persistent on the VDA.
        /// We are querying the VDA WMI provider: "Root\Obrotro\DesktopInformation" and looking for 'OSChangesPersist' 
        /// Input: Nothing
        /// Return : Returns a Boolean if OSChangesPersist is true, else returns false.
        /// </summary>
        public static bool OSChangesPersist()
        {
            Logger.LogEntry();
            try
            {
                // These defaults stand when the query returns no instances, so the method then
                // returns false; the location is only ever logged.
                bool osChangesPersist = false;
                string persistFilesLocation = string.Empty;

                try
                {
                    ManagementScope scope = new ManagementScope(@"\\localhost\Root\Obrotro\DesktopInformation");
                    ObjectQuery query = new ObjectQuery("select * from Obrotro_virtualDesktopInfo");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    // Only the first instance is read; the break stops the loop after it.
                    foreach (System.Management.ManagementObject queryObj in searcher.Get())
                    {
                        // A missing or non-bool property makes this cast throw, as does a missing
                        // location in ToString below, and the catch turns either into
                        // XDMachineTypeAnalysisException.
                        osChangesPersist = (bool)queryObj["OSChangesPersist"];
                        persistFilesLocation = queryObj["PersistentDataLocation"].ToString();
                        break;
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"The OSChangesPersist value is {0}", osChangesPersist), MethodBase.GetCurrentMethod().Name);
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"The PersistentDataLocation is {0}", persistFilesLocation), MethodBase.GetCurrentMethod().Name);
                    // Returning here still runs the outer finally, so the exit line is written.
                    return osChangesPersist;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failure during querying VDA WMI Provider", ex, MethodBase.GetCurrentMethod().Name);
                    // Any failure in the scope, the query or the logging above reaches the caller
                    // as this type, with the original as the inner exception.
                    throw new XDMachineTypeAnalysisException(@"Failure during querying VDA WMI Provider", ex);
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Add a publishing server
        /// </summary>
        /// <param name="publishingServer">publishing Server</param>
        public static void AddPublishingServer(string publishingServer)
        {
            Logger.LogEntry();
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Calling AddPublishingServer on the AppVService: cmdlet {0}", publishingServer), MethodBase.GetCurrentMethod().Name);
                // The server string goes over unchanged as the message body; for entries built by
                // UpdatePublishingServer it is the server text, optionally followed by ';'-joined
                // settings.
                Request request = new Request()
                {
                    RequestTask = RequestTask.AddPublishingServerRequest,
                    MessageBody = publishingServer
                };

                AppVService.SendBrokerAgentPipeMessage(request);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception while calling AddPublishingServer on the AppVService", ex, MethodBase.GetCurrentMethod().Name);
                // Every exception from building or sending the request is wrapped, so callers see
                // only AddPublishingServerException.
                throw new AddPublishingServerException("Exception while calling AddPublishingServer on the AppVService", ex);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Add a publishing server
        /// </summary>
        /// <param name="publishingServerList">Publishing server list</param>
        public static void AddPublishingServer(Collection<string> publishingServerList)
        {
            Logger.LogEntry();
            try
            {
                // A null list sends nothing to the service, but an empty one still sends the
                // remove-all request and then no adds.
                if (publishingServerList != null)
                {
                    try
                    {
                        // Removal is requested before any add; if it throws, no add request is
                        // sent.
                        RemoveAllPublishingServers();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Exception while Removing Old PublishingServers.", ex, MethodBase.GetCurrentMethod().Name);
                        throw;
                    }

                    // Adds go in list order and stop at the first failure; later entries get no
                    // request, while the removal and the earlier adds have already been sent.
                    foreach (string strPublishingServerEntry in publishingServerList)
                    {
                        try
                        {
                            AddPublishingServer(strPublishingServerEntry);
                        }
                        catch (AddPublishingServerException ex)
                        {
                            Logger.LogError(string.Format(CultureInfo.InvariantCulture, @"Exception while adding PublishingServer {0}", strPublishingServerEntry), ex, MethodBase.GetCurrentMethod().Name);
                            // Already the expected type, so it is rethrown as is; the next catch
                            // wraps anything else with the failing entry in the message.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            string error = string.Format(CultureInfo.InvariantCulture, @"Exception while adding PublishingServer {0}", strPublishingServerEntry);
                            Logger.LogError(error, ex, MethodBase.GetCurrentMethod().Name);
                            throw new AddPublishingServerException(error, ex);
                        }
                    }
                }
                else
                {
                    // A null list is only logged, and the configured servers are left alone.
                    Logger.LogMessage("PublishingServerList is null", MethodBase.GetCurrentMethod().Name);
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Update a publishing server
        /// </summary>
        /// <param name="serverList"> server list</param>
        public static void UpdatePublishingServer(IEnumerable<string> serverList)
        {
            Logger.LogEntry();
            try
            {
                // The shared field is rebuilt on every call, so entries from an earlier call never
                // carry over.
                publishingServerList.Clear();
                Logger.LogMessage("Traversing the serverList", MethodBase.GetCurrentMethod().Name);
                // serverList must be non-null; a null makes the foreach throw after the field has
                // already been cleared.
                foreach (string serverString in serverList)
                {
                    if (string.IsNullOrEmpty(serverString))
                    {
                        Logger.LogError("The server's string in the server list is empty", null, MethodBase.GetCurrentMethod().Name);
                        continue;
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"The server's string in the server list is {0}", serverString), MethodBase.GetCurrentMethod().Name);

                    // A valid entry holds exactly one ';', which splits it into a prefix and the
                    // server part; an entry with no ';' or with two or more is rejected below.
                    string[] parsedString = serverString.Split(';');
                    if (parsedString.Length == 2)
                    {
                        string strPublishingServer;
                        // Without '+', the server is everything after the single ';', e.g.
                        // "1;srv01" gives "srv01".
                        if (serverString.IndexOf('+') == -1)
                        {
                            strPublishingServer = serverString.Substring(serverString.IndexOf(';') + 1);
                        }
                        else
                        {
                            // This split runs over the whole entry, so part 0 still holds the
                            // prefix together with the first piece of the server part.
                            string[] settingParts = serverString.Split('+');
                            StringBuilder serverAndSettings = new StringBuilder();
                            serverAndSettings.Append(parsedString[1]);
                            // Settings are appended only when there are exactly nine '+' parts;
                            // otherwise the result is parsedString[1] alone. E.g.
                            // "1;s+a+b+c+d+e+f+g+h" starts from "s+a+b+c+d+e+f+g+h", appends ";a"
                            // through ";g" from parts 1 to 7 and ";h" from part 8.
                            if (settingParts.Length == 9)
                            {
                                for (int index = 1; index < 8; index++)
                                {
                                    serverAndSettings.Append(';');
                                    serverAndSettings.Append(settingParts[index]);
                                }

                                // Part 8 is kept only up to its first ';', which drops the rest
                                // when the entry's single ';' falls inside this part.
                                string[] lastParts = settingParts[8].Split(';');
                                serverAndSettings.Append(';');
                                serverAndSettings.Append(lastParts[0]);
                            }

                            strPublishingServer = serverAndSettings.ToString();
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"The PublishingServerandSettings is '{0}'", strPublishingServer), MethodBase.GetCurrentMethod().Name);
                        }

                        // Accepted entries are only collected here; nothing reaches the service
                        // until every entry has been parsed.
                        publishingServerList.Add(strPublishingServer);
                    }
                    else
                    {
                        // An invalid entry is logged and skipped without failing the update.
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Server information '{0}' is invalid.", serverString), MethodBase.GetCurrentMethod().Name);
                        continue;
                    }
                }

                // This runs even when every entry was skipped, so an empty result still removes
                // all configured servers; exceptions from the removal or the adds propagate to the
                // caller.
                AddPublishingServer(publishingServerList);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Remove all publishing servers
        /// </summary>
        private static void RemoveAllPublishingServers()
        {
            Logger.LogEntry();
            try
            {
                Logger.LogMessage(@"Calling RemoveAllPublishingServers in the AppVService", MethodBase.GetCurrentMethod().Name);
                // The request carries only its task and has no message body.
                Request request = new Request()
                {
                    RequestTask = RequestTask.RemoveAllPublishingServersRequest
                };

                AppVService.SendBrokerAgentPipeMessage(request);
            }
            catch (ComAppVObjectAccessException ex)
            {
                Logger.LogError("Exception while getting ConfigurationObject pointer.", ex, MethodBase.GetCurrentMethod().Name);
                // Both catches log under different messages and rethrow with the original stack,
                // so the collection overload of AddPublishingServer receives the raw exception.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception while calling RemoveAllPublishingServers on the AppVService.", ex, MethodBase.GetCurrentMethod().Name);
                throw;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// For each client package name add the client package
        /// </summary>
        /// <param name="applicationStartDetails">Client package start details</param>
        public static void AddClientPackages(IEnumerable<string> applicationStartDetails)
        {
            Logger.LogEntry();
            try
            {
                // applicationStartDetails must be non-null. An AddClientPackageException is logged
                // and the loop goes on to the next entry, while any other exception ends the loop
                // and reaches the caller.
                foreach (string startDetail in applicationStartDetails)
                {
                    // Null or empty strings are skipped without being logged.
                    if (!string.IsNullOrEmpty(startDetail))
                    {
                        try
                        {
                            AddClientPackage(startDetail);
                        }
                        catch (AddClientPackageException ex)
                        {
                            Logger.LogError(string.Format(CultureInfo.InvariantCulture, @"Exception while adding Package {0}", startDetail), ex, MethodBase.GetCurrentMethod().Name);
                        }
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Add a client package
        /// </summary>
        /// <param name="applicationStartDetails">Client package start details</param>
        public static void AddClientPackage(string applicationStartDetails)
        {
            Logger.LogEntry();
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"ApplicationStartDetails is : '{0}' ", applicationStartDetails), MethodBase.GetCurrentMethod().Name);
                // The string needs at least one ';' because part 1 is read for logging; without it
                // the indexing throws IndexOutOfRangeException, which AddClientPackages does not
                // catch.
                string[] parsedString = applicationStartDetails.Split(';');

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Adding client package {0}", parsedString[1]), MethodBase.GetCurrentMethod().Name);

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Calling AddClientPackage on miteTo: {0}", parsedString[1]), MethodBase.GetCurrentMethod().Name);

                // The full unsplit string is sent; the split above only feeds the log lines.
                Response response = AppVService.AddClientPackageFromBrokerAgent(applicationStartDetails);

                // Only an Error code counts as failure; any other response code is treated as
                // success.
                if (response.ResponseCode == ResponseCode.Error)
                {
                    throw new AddClientPackageException(@"The package could not be added to the client. See exception messages from galretiaAppVSericefor dtails");
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }
}
