/*
 * Runs as a plugin inside a host on the VDA. At start it registers a command receiver and a
 * session event listener, then checks for an App-V client of version 5 or later. If one is
 * present, it loads the App-V settings, pushes the configured publishing servers, the ASD packages
 * and the isolation-group packages to the client configuration, and refreshes the isolation
 * groups. It also subscribes to setting changes, so later updates from the broker rerun the
 * matching step through ChangedEventHandler. The command receiver echoes each command back, the
 * session listener only logs events, and StopPlugin signals and closes the termination event.
 */
namespace Obrotro.VirtApp.Vda.Plugin
{
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Obrotro.Diagnostics;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.ComponentModel;
    using System.Collections.Generic;
    using Obrotro.VirtApp.Studio.PowerShellManager;
    using System.Threading;
    using Obrotro.VirtApp.Vda.Common;

    /// <summary>
    /// Provides basic access for communicating to XenApp component
    /// </summary>
    public class VirtAppPlugin : VdaPlugin
    {
        /// <summary>
        /// Created unsignaled in the constructor. Within these classes it is only signaled and
        /// closed by StopPlugin.
        /// </summary>
        private readonly ManualResetEvent _terminatePluginEvent;

        /// <summary>
        /// Constructs an instance of VirtAppPlugin
        /// </summary>
        public VirtAppPlugin()
        {
            Logger.LogEntry();
            // A failure here is logged and not rethrown, so the instance is still handed to the
            // host, but with the event field left null.
            try
            {
                Logger.LogMessage($"Plugin: Started");
                this._terminatePluginEvent = new ManualResetEvent(false);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception in VirtAppPlugin constructor", ex);
            }
            finally
            {
                Logger.LogExit();
            }
        }
        /// <summary>
        /// Called by FenvavelVdaPluginHost
        /// </summary>
        public void StartPlugin()
        {
            Logger.LogEntry();
            try
            {
                Logger.LogMessage($"The current AppDomain's friendly name is {AppDomain.CurrentDomain.FriendlyName}");
                // Needed to register and handle incoming commands from the broker
                RegisterCommandReceiver(new RadeCommandReceiver());

                // Needed to register and handle incoming session event notifications
                RegisterSessionEventListener(new RadeSessionEventListener());

                // The nested try only catches NullReferenceException, logs it and rethrows it. The
                // outer catch then logs and swallows every exception, so StartPlugin itself does
                // not throw back to its caller.
                Logger.LogMessage($"Checking for the presence of the App-V 5 or Higher Client Version");
                try
                {
                    if (AppVClientInfo.IsAppVClientPresent(new Version(5, 0, 0, 0), default(AppVVersionCheckCriteria)))
                    {
                        Logger.LogMessage($"Supported Version of App-V client found on the system");
                        try
                        {
                            Logger.LogMessage($"Initializing the accessor.");
                            // Initialize must run before Settings is read or subscribed to.
                            // Subscribing before the initial pushes means that later changes to
                            // AppVServers, ApplicationStartDetails or IsolationGroup rerun the
                            // same steps through ChangedEventHandler.
                            AppVAccessors.Initialize();
                            AppVAccessors.Settings.PropertyChanged += ChangedEventHandler;

                            // Servers are set first, then explicit ASD packages, then
                            // isolation-group packages. UpdateIsolationGroups runs last, after all
                            // packages have been added.
                            UpdatePublishingServer();
                            AddPackagesToVda();
                            AddIsolationGroupAutomaticPackagesToVda();
                            Obrotro.VirtApp.Vda.Common.AppVService.UpdateIsolationGroups();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Error initializing the accessor.", ex);
                            // The rethrow skips CleanUpAppVCache. Any exception type other than
                            // NullReferenceException goes straight to the outer catch.
                            throw;
                        }
                    }
                    else
                    {
                        Logger.LogMessage("Could not find App-V Client 5 or higher on the system");
                    }
                    // Runs whether or not a supported client was found, as long as nothing above
                    // threw.
                    Obrotro.VirtApp.Vda.Common.AppVService.CleanUpAppVCache();
                }
                catch (NullReferenceException ex)
                {
                    Logger.LogError($"Exception while checking for the existence of the App-V Client", ex);
                    throw;
                }
                Logger.LogMessage($"AppDomain Friendly Name is - {AppDomain.CurrentDomain.FriendlyName}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"General Error starting the plugin", ex);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// A null server list is treated as empty. The update is made only if at least one entry is
        /// non-empty, and the whole sequence is then passed on unchanged. For example, {"", "srv1"}
        /// is passed with both entries, while {"", null} causes no call.
        /// </summary>
        private static void UpdatePublishingServer()
        {
            Logger.LogEntry();
            try
            {
                var servers = AppVAccessors.Settings.AppVServers ?? Enumerable.Empty<string>();
                if (servers.Any(s => !string.IsNullOrEmpty(s)))
                {
                    VirtAppClientConfig.UpdatePublishingServer(servers);
                }
                else
                {
                    Logger.LogMessage($"No server information is configured so not calling UpdatePublishingServer.");
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        private static void AddPackagesToVda()
        {
            Logger.LogEntry();
            try
            {
                var applicationStartDetails = AppVAccessors.Settings.ApplicationStartDetails;
                // The items are materialized once, so the logging pass, the Any check and the call
                // all see the same items. An existing array is reused without being copied.
                var details = applicationStartDetails as string[] ?? applicationStartDetails.ToArray();
                LogApplicationStartDetails(details);
                // Empty strings still count as items. For example, {""} is logged as an error but
                // is still passed to AddClientPackages.
                if (details.Any())
                {
                    VirtAppClientConfig.AddClientPackages(details);
                }
                else
                {
                    Logger.LogMessage($"No ASD information is configured by Obrotro, so not calling AddClientPackages.");
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Each IsolationGroup entry is split on '|', and its first segment is skipped because the
        /// loop starts at index 1. Each later segment is split on ';'. A segment with no ';' is an
        /// explicit reference and is skipped; any other segment becomes an AppVApplication. For
        /// example, "G|a;b|c" adds "a;b" and skips both "G" and "c". An empty segment also splits
        /// to one part and is skipped.
        /// </summary>
        private static void AddIsolationGroupAutomaticPackagesToVda()
        {
            Logger.LogEntry();
            try
            {
                var isolationData = AppVAccessors.Settings.IsolationGroup;
                var retVal = new List<AppVApplication>();
                foreach (var item in isolationData)
                {
                    if (string.IsNullOrEmpty(item))
                    {
                        Logger.LogMessage($"The Isolation Group policy data is empty");
                    }
                    else
                    {
                        var isolationGroup = item.Split('|');
                        for (var i = 1; i < isolationGroup.Length; i++)
                        {
                            var assetString = isolationGroup[i];
                            var asd = assetString.Split(';');
                            if (asd.Length == 1)
                            {
                                Logger.LogMessage($"Explicit ASD reference: { asd[0] } Skipped.");
                            }
                            else
                            {
                                retVal.Add(new AppVApplication(assetString));
                            }
                        }
                    }
                }
                // Duplicates are removed using AppVApplication's own equality before the start
                // details are sent. Unlike AddPackagesToVda, the call is made even when no
                // packages were collected.
                VirtAppClientConfig.AddClientPackages(retVal.Distinct().Select(a => a.ApplicationStartDetail));
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Null or empty items are logged as errors but are not removed from the sequence the
        /// caller goes on to use.
        /// </summary>
        private static void LogApplicationStartDetails(IEnumerable<string> applicationStartDetails)
        {
            Logger.LogEntry();
            try
            {
                foreach (var item in applicationStartDetails)
                {
                    if (String.IsNullOrEmpty(item))
                    {
                        Logger.LogError("The ApplicationStartDetails are empty");
                    }
                    else
                    {
                        Logger.LogMessage($"The ApplicationStartDetails are: {item}");
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Called by FenvavelVdaPluginHost
        /// </summary>
        public void StopPlugin()
        {
            Logger.LogEntry();
            try
            {
                // Set is done before Close so that threads waiting on the event are released
                // before the handle is disposed.
                _terminatePluginEvent.Set();
                _terminatePluginEvent.Close();
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Property names are matched exactly and case-sensitively. ASD and isolation-group changes
        /// are followed by UpdateIsolationGroups, but server changes are not. Unrecognized names
        /// are only logged. Exceptions are not caught here, so they propagate to whatever code
        /// raises PropertyChanged.
        /// </summary>
        internal static void ChangedEventHandler(object sender, PropertyChangedEventArgs changedProperty)
        {
            Logger.LogEntry();
            try
            {
                switch (changedProperty.PropertyName)
                {
                    case "AppVServers":
                        Logger.LogMessage($"New AppVServers information has been received.");
                        UpdatePublishingServer();
                        break;

                    case "ApplicationStartDetails":
                        Logger.LogMessage($"New ASD information has been received.");
                        AddPackagesToVda();
                        Obrotro.VirtApp.Vda.Common.AppVService.UpdateIsolationGroups();
                        break;

                    case "IsolationGroup":
                        Logger.LogMessage($"New ISD information has been received.");
                        AddIsolationGroupAutomaticPackagesToVda();
                        Obrotro.VirtApp.Vda.Common.AppVService.UpdateIsolationGroups();
                        break;

                    default:
                        Logger.LogMessage($"Uknown update message receivered from broker : {changedProperty.PropertyName}");
                        break;
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

    }

    /// <summary>
    /// Provide access to receive commands that were queued on XenApp component
    /// </summary>
    public class RadeCommandReceiver : CommandReceiver
    {
        /// <summary>
        /// OnReceive is called when a report from the command queue is received from the XenApp queue
        /// </summary>
        /// <param name="command">A PluginCommandQueueMessage containing the command that sent from the XenApp component</param>
        public override void OnReceive(PluginCommandQueueMessage command)
        {
            Logger.LogEntry();
            try
            {
                // Uses the invariant culture so the log text does not depend on the machine's
                // locale.
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "- Received Message: [CommandName={0} Payload={1}]", command.CommandName, command.PayLoad));
                
                // Replies by prefixing the command name and the payload. For example, CommandName
                // "PING" with PayLoad "x" is answered with "REPLY_PING" and "ECHO: x".
                RadeCommandReceiver.SendCommand("REPLY_" + command.CommandName, "ECHO: " + command.PayLoad, false);
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }

    /// <summary>
    /// Provides access to receiving notifications for events that ObrotroVdaSvcHost is aware of
    /// </summary>
    public class RadeSessionEventListener : SessionEventListener
    {
        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
            // Like every handler in this listener, this one only writes the notification fields to
            // the log, tagged with the event name, and takes no other action.
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}, BrowserName={1}]", appEventNotification.SessionKey, appEventNotification.BrowserName), "OnApplicationKilled");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}, BrowserName={1}]", appEventNotification.SessionKey, appEventNotification.BrowserName), "OnApplicationLaunched");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
            // The launch token is written as a fixed placeholder, so its real value never reaches
            // the log. Every other field is written as received.
            Logger.LogMessage(string.Format(
                CultureInfo.InvariantCulture,
                "[SessionKey={0}, UserName={1}, Domain={2}, IsReconnect={3}, LaunchToken = xxxx, Success={4}",
                prepareSessionNotification.SessionKey,
                prepareSessionNotification.UserName,
                prepareSessionNotification.Domain,
                prepareSessionNotification.IsReconnect,
                prepareSessionNotification.Success), "OnPrepareSession");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnLogOn(PluginSessionEventNotification sessionEventNotification)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}]", sessionEventNotification.SessionKey), "OnLogOn");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}]", sessionEventNotification.SessionKey), "OnLogOnComplete");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnConnect(PluginConnectEventNotification connectNotification)
        {
            // Only the protocol is logged for a connect; no session key is written.
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[Protocol={0}]", connectNotification.Protocol), "OnConnect");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}]", sessionEventNotification.SessionKey), "OnDisconnect");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}]", sessionEventNotification.SessionKey), "OnReconnect");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}]", sessionEventNotification.SessionKey), "OnLogOff");
        }

        /// <summary>
        /// Called when event has been received
        /// </summary>
        public override void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
            // The reason code is logged as received and is not interpreted here.
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "[SessionKey={0}, TerminateReasonCode={1}]", terminateNotification.SessionKey, terminateNotification.TerminateReasonCode), "OnTerminateSession");
        }
    }
}
