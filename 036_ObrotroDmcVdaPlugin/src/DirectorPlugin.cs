namespace Obrotro.Dmc.Vda.Plugin
{
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Obrotro.Dmc.Vda.Command;
    using Obrotro.Dmc.Vda.Command.Implementation;
    using Obrotro.Dmc.Vda.Command.Interface;
    using Obrotro.Dmc.Vda.Common;
    using System.Collections.ObjectModel;
    using System.Text;

    /// <summary>
    /// Base class for command receiving event handers.
    /// Plugins can inherit from this class to provide message receiving functionality for the plugin.
    /// </summary>
    public abstract class CommandReceiver
    {
        /// <summary>
        /// Handler for reception of commands when using the command queue interface.
        /// </summary>
        /// <param name="message">The received message</param>
        public virtual void OnReceive(PluginCommandQueueMessage message)
        {
        }

        /// <summary>Sends a command to the broker.</summary>
        ///  <param name="commandName">Name of the command.</param><param name="payload">The command payload.</param>
        public static void SendCommand(string commandName, string payload)
        {
            // Non-urgent is the default for this overload.
            CommandReceiver.SendCommand(commandName, payload, false);
        }

        /// <summary>Sends a command to the broker.</summary>
        ///  <param name="commandName">Name of the command.</param><param name="payload">The command payload.</param><param name="urgent">Whether this is an urgent command.</param>
        public static void SendCommand(string commandName, string payload, bool urgent)
        {
            // Each call wraps the name and payload in a new queue message; whether it is treated
            // as urgent is decided only by the flag passed here.
            CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage(commandName, payload), urgent);
        }
    }

    /// <summary>
    /// Class provides Director Plugin functionality for Director service. 
    /// </summary>
    public class DirectorVdaPlugin : VdaPlugin
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorVdaPlugin"/> class.
        /// </summary>
        public DirectorVdaPlugin()
        {
            Log.TraceMsg("Initializing Director plugin");
        }

        /// <summary>
        /// Starts the Director Plugin
        /// </summary>
        public void StartPlugin()
        {
            Log.TraceEntryExit("Starting Director plugin");
            // The command receiver and session listener are registered before the synchronous
            // message delegate, so broker messages and session events are wired up before the
            // console's synchronous requests are served.
            this.RegisterCommandReceiver(new DirectorCommandReceiver());
            this.RegisterSessionEventListener(new DirectorSessionEventListener());
            CommandQueue.RegisterProcessSynchronousMessageDelegate(OnMessageReceived);
            string message = "Director plugin loaded successfully";
            Log.TraceEntryExit(message);
            // The loaded event is written only after all three registrations returned, so it is
            // not recorded if any of them throws.
            EventLogger.RecordEvent(EventLogEntry.VdaPluginLoadedSuccessfully, message);
        }

        /// <summary>
        /// Handler for all the commands that are received from Director Service
        /// </summary>
        /// <param name="message">Collection of received messages from Director Service</param>
        /// <returns>Composite result of all the messages</returns>
        public static PluginSynchronousMessageResponseList OnMessageReceived(PluginSynchronousMessageList message)
        {
            Log.TraceEntryExit("   OnMessageReceived() called...");
            // The list starts empty, so an empty MessageList yields a response object with an
            // empty ResponseList, never a null one.
            PluginSynchronousMessageResponseList cumulativeResponse = new PluginSynchronousMessageResponseList
            {
                ResponseList = new System.Collections.Generic.List<PluginSynchronousMessageResponse>()
            };

            // Responses are added in the same order as the incoming messages, one per message, so
            // the caller can pair them by index. Nothing here catches exceptions, so a failure in
            // any command stops the loop and no list is returned for the whole batch.
            foreach (var packet in message.MessageList)
            {
                Log.TraceMsg("Received the command : " + packet.CommandName);
                PluginSynchronousMessageResponse msgResponse = ExecuteCommand(packet);
                cumulativeResponse.ResponseList.Add(msgResponse);
            }

            Log.TraceEntryExit("  OnMessageReceived() returning...");
            return cumulativeResponse;
        }

        /// <summary>
        /// Method which executes a received request from director service
        /// </summary>
        /// <param name="packet">Received packet from the Director service</param>
        /// <returns>Message response</returns>
        private static PluginSynchronousMessageResponse ExecuteCommand(PluginSynchronousMessage packet)
        {
            Log.TraceEntryExit("  ExecuteCommand() is called..... ");
            // Every branch of the switch assigns this, so the method never returns null for a
            // known or unknown command unless an exception is thrown.
            PluginSynchronousMessageResponse msgResponse = null;
            string successMessage = null;

            // Invoke the command using the interface provider. 
            IDirectorPluginSyncInterface directorSyncInterface = new DirectorPluginSyncImp();
            byte[] returnValue = null;

            // Command names are matched exactly and case-sensitively; any name not listed here
            // falls to the default branch.
            switch (packet.CommandName)
            {
                case "GetWindowsSessionId":
                    {
                        GetWindowsSessionIdPayload payload = SerializerUtil.DeserializePayload<GetWindowsSessionIdPayload>(packet.Message);
                        GetWindowsSessionIdReply replyData = directorSyncInterface.GetWindowsSessionId(payload);
                        returnValue = SerializerUtil.SerializePayload<GetWindowsSessionIdReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetIcaLatency":
                    {
                        GetIcaLatencyPayload payload = SerializerUtil.DeserializePayload<GetIcaLatencyPayload>(packet.Message);
                        GetIcaLatencyReply replyData = directorSyncInterface.GetIcaLatency(payload);
                        returnValue = SerializerUtil.SerializePayload<GetIcaLatencyReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                // This command and the other metric commands take no payload, so packet.Message is
                // not read for them.
                case "GetDiskOperationSpec":
                    {
                        DiskOperationSpec replyData = directorSyncInterface.GetDiskOperationSpec();
                        returnValue = SerializerUtil.SerializePayload<DiskOperationSpec>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                // Applications and processes share the same EnumerateTasksPayload type; only the
                // enumeration call and the reply collection type differ.
                case "GetRunningApplications":
                    {
                        EnumerateTasksPayload payload = SerializerUtil.DeserializePayload<EnumerateTasksPayload>(packet.Message);
                        Collection<RunningApplication> replyData = directorSyncInterface.EnumerateTasks(payload);
                        returnValue = SerializerUtil.SerializePayload<Collection<RunningApplication>>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "EndApplication":
                    {
                        EndApplicationPayload payload = SerializerUtil.DeserializePayload<EndApplicationPayload>(packet.Message);
                        EndApplicationReply replyData = directorSyncInterface.EndApplication(payload);
                        returnValue = SerializerUtil.SerializePayload<EndApplicationReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetApplicationIcon":
                    {
                        GetApplicationIconPayload payload = SerializerUtil.DeserializePayload<GetApplicationIconPayload>(packet.Message);
                        GetApplicationIconReply replyData = directorSyncInterface.GetApplicationIcon(payload);
                        returnValue = SerializerUtil.SerializePayload<GetApplicationIconReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetRunningProcesses":
                    {
                        EnumerateTasksPayload payload = SerializerUtil.DeserializePayload<EnumerateTasksPayload>(packet.Message);
                        Collection<RunningProcess> replyData = directorSyncInterface.EnumerateProcesses(payload);
                        returnValue = SerializerUtil.SerializePayload<Collection<RunningProcess>>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "EndProcess":
                    {
                        EndProcessPayload payload = SerializerUtil.DeserializePayload<EndProcessPayload>(packet.Message);
                        EndProcessReply replyData = directorSyncInterface.EndProcess(payload);
                        returnValue = SerializerUtil.SerializePayload<EndProcessReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetRAConnectionString":
                    {
                        GetRAConnectionStringPayload payload = SerializerUtil.DeserializePayload<GetRAConnectionStringPayload>(packet.Message);
                        GetRAConnectionStringReply replyData = directorSyncInterface.GetRAConnectionString(payload);
                        returnValue = SerializerUtil.SerializePayload<GetRAConnectionStringReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetMachineMetricValues":
                    {
                        MachineMetrics replyData = directorSyncInterface.GetMachineMetricValues();
                        returnValue = SerializerUtil.SerializePayload<MachineMetrics>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetHdxProtocol":
                    {
                        HdxProtocolPayload payload = SerializerUtil.DeserializePayload<HdxProtocolPayload>(packet.Message);
                        HdxProtocolReply replyData = directorSyncInterface.GetHdxProtocol(payload);
                        returnValue = SerializerUtil.SerializePayload<HdxProtocolReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetDiskMetrics":
                    {
                        DiskMetrics replyData = directorSyncInterface.GetDiskMetrics();
                        returnValue = SerializerUtil.SerializePayload<DiskMetrics>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                // A plain bool is serialized directly, so false is a normal success reply and not
                // an error.
                case "IsGpuAvailable":
                    {
                        bool replyData = directorSyncInterface.IsGpuAvailable();
                        returnValue = SerializerUtil.SerializePayload<bool>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetGpuInfo":
                    {
                        // A null GpuInfo is reported with the InvalidCommandForPlugin status
                        // rather than as an empty success, so the console gets the same answer as
                        // for a command this plugin does not know. The body is then the ASCII
                        // message text, not a serialized GpuInfo, so callers must check the status
                        // before deserializing.
                        GpuInfo replyData = directorSyncInterface.GetGpuInfo();
                        if (replyData == null)
                        {
                            successMessage = "Invalid Command : " + packet.CommandName;
                            msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.InvalidCommandForPlugin, successMessage, Encoding.ASCII.GetBytes(successMessage));
                        }
                        else
                        {
                            returnValue = SerializerUtil.SerializePayload<GpuInfo>(replyData);
                            successMessage = "Success";
                            msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        }

                        break;
                    }

                case "GetGpuMetrics":
                    {
                        // Same rule as GetGpuInfo: a null GpuMetrics is answered with
                        // InvalidCommandForPlugin and a plain ASCII body instead of a serialized
                        // payload.
                        GpuMetrics replyData = directorSyncInterface.GetGpuMetrics();
                        if (replyData == null)
                        {
                            successMessage = "Invalid Command : " + packet.CommandName;
                            msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.InvalidCommandForPlugin, successMessage, Encoding.ASCII.GetBytes(successMessage));
                        }
                        else
                        {
                            returnValue = SerializerUtil.SerializePayload<GpuMetrics>(replyData);
                            successMessage = "Success";
                            msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        }

                        break;
                    }

                case "GetGPOData":
                    {
                        GPODataPayload payload = SerializerUtil.DeserializePayload<GPODataPayload>(packet.Message);
                        GPODataReply replyData = directorSyncInterface.GetGPOData(payload);
                        returnValue = SerializerUtil.SerializePayload<GPODataReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetProfileLoadData":
                    {
                        ProfileLoadPayload payload = SerializerUtil.DeserializePayload<ProfileLoadPayload>(packet.Message);
                        ProfileLoadReply replyData = directorSyncInterface.GetProfileLoadData(payload);
                        returnValue = SerializerUtil.SerializePayload<ProfileLoadReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                case "GetStartupMetrics":
                    {
                        StartupMetricsPayload payload = SerializerUtil.DeserializePayload<StartupMetricsPayload>(packet.Message);
                        StartupMetricsReply replyData = directorSyncInterface.GetStartupMetricsData(payload);
                        returnValue = SerializerUtil.SerializePayload<StartupMetricsReply>(replyData);
                        successMessage = "Success";
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SpecificSuccess, successMessage, returnValue);
                        break;
                    }

                // Unknown commands still produce a response, with the InvalidCommandForPlugin
                // status and the message text as ASCII bytes, so the batch keeps one entry per
                // request.
                default:
                    {
                        successMessage = "Invalid Command : " + packet.CommandName;
                        msgResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.InvalidCommandForPlugin, successMessage, Encoding.ASCII.GetBytes(successMessage));
                        break;
                    }
            }

            Log.TraceEntryExit(" ExecuteCommand() is returning...");
            return msgResponse;
        }

        /// <summary>
        /// Stops the Director Plugin
        /// </summary>
        public void StopPlugin()
        {
            // Stopping only writes a trace line; the receivers, listeners and synchronous delegate
            // registered in StartPlugin stay registered.
            Log.TraceMsg("Director VDA plugin stopped successfully");
        }
    }

    /// <summary>
    /// Director command receiving event handers.
    /// This demo implementation just simply echoes received messages back to sender.
    /// </summary>
    public class DirectorCommandReceiver : CommandReceiver
    {
        /// <summary>
        /// Handler for reception of commands when using the command queue interface.
        /// </summary>
        /// <param name="message">The received message</param>
        public override void OnReceive(PluginCommandQueueMessage message)
        {
            Log.TraceEntryExit("Received Message:  [CommandName=" + message.CommandName + ", Payload=" + message.PayLoad + "]");

            // Echo the message back for this demo plugin.
            CommandReceiver.SendCommand("REPLY_" + message.CommandName, "ECHO: " + message.PayLoad);
        }
    }

    /// <summary>
    /// Director session notification event handlers
    /// </summary>
    public class DirectorSessionEventListener : SessionEventListener
    {
        /// <summary>
        /// OnApplicationKilled event, called when an application name
        /// is passed as the launch string via Obrotro.Services.MetaFrame.Management.BrowserApplicationPublishing
        /// and the application is killed
        /// </summary>
        /// <param name="appEventNotification">Message notification structure for protocol application events</param>
        public override void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
            Log.TraceEntryExit("OnApplicationKilled" + ": [SessionKey=" + appEventNotification.SessionKey + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        /// <summary>
        /// OnApplicationLaunched event, called when an application name
        /// is passed as the launch string via Obrotro.Services.MetaFrame.Management.BrowserApplicationPublishing and
        /// that application is launched
        /// </summary>
        /// <param name="appEventNotification">Message notification structure for protocol application events</param>
        public override void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
            Log.TraceEntryExit("OnApplicationLaunched" + ": [SessionKey=" + appEventNotification.SessionKey + ", BrowserName=" + appEventNotification.BrowserName + "]");
        }

        /// <summary>
        /// OnPrepareSession event, called before the user session is logged on
        /// </summary>
        /// <param name="prepareSessionNotification">Message notification structure for prepare session event</param>
        public override void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
            Log.TraceEntryExit(
                "OnPrepareSession" + ": [SessionKey=" + prepareSessionNotification.SessionKey + ", UserName=" + prepareSessionNotification.UserName +
                ", Domain=" + prepareSessionNotification.Domain + ", IsReconnect=" + prepareSessionNotification.IsReconnect + ", LaunchToken=" +
                "xxxx" + ", Success=" + prepareSessionNotification.Success + "]");
        }

        /// <summary>
        /// OnLogOn event, called when a user has logged on and a session is created
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public override void OnLogOn(PluginSessionEventNotification sessionEventNotification)
        {
            Log.TraceEntryExit("OnLogOn" + ": [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// OnLogOnComplete event, called when a user has logged on, a session is created,
        /// and, if specified, the user logon script has completed running (need to enable a defaultlogon script manually
        /// in the configuration file)
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session event</param>
        public override void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification)
        {
            Log.TraceEntryExit("OnLogOnComplete" + ": [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// OnConnect event, called when a session is connected
        /// </summary>
        /// <param name="connectNotification">Message notification structure for protocol connect events</param>
        public override void OnConnect(PluginConnectEventNotification connectNotification)
        {
            // The connect notification is logged by protocol only, since no session key is read
            // from it here.
            Log.TraceEntryExit("OnConnect" + ": [Protocol=" + connectNotification.Protocol + "]");
        }

        /// <summary>
        /// OnDisconnect event, called when a session is disconnected
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public override void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
            Log.TraceEntryExit("OnDisconnect" + ": [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// OnReconnect event, called when a session is reconnected
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public override void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
            Log.TraceEntryExit("OnReconnect" + ": [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// OnLogOff event, called before a user session is logged off
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public override void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
            Log.TraceEntryExit("OnLogOff" + ": [SessionKey=" + sessionEventNotification.SessionKey + "]");
        }

        /// <summary>
        /// OnTerminateSession event, called when a session is terminated
        /// </summary>
        /// <param name="terminateNotification">Message notification structure for protocol terminate events</param>
        public override void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
            // The terminate reason code is logged as is, with no mapping to text.
            Log.TraceEntryExit("OnTerminateSession" + ": [SessionKey=" + terminateNotification.SessionKey + ", TerminateReasonCode=" + terminateNotification.TerminateReasonCode + "]");
        }
    }

    /// <summary>
    /// Base class for session notification event handers.
    /// Plugins can inherit from this class to provide Vda Session event listeners for the plugin.
    /// </summary>
    public abstract class SessionEventListener
    {
        /// <summary>
        /// OnApplicationKilled event, called when an application name
        /// is passed as the launch string via Obrotro.Services.MetaFrame.Management.BrowserApplicationPublishing
        /// and the application is killed
        /// </summary>
        /// <param name="appEventNotification">Message notification structure for protocol application events</param>
        public virtual void OnApplicationKilled(PluginAppEventNotification appEventNotification)
        {
        }

        /// <summary>
        /// OnApplicationLaunched event, called when an application name
        /// is passed as the launch string via Obrotro.Services.MetaFrame.Management.BrowserApplicationPublishing and
        /// that application is launched
        /// </summary>
        /// <param name="appEventNotification">Message notification structure for protocol application events</param>
        public virtual void OnApplicationLaunched(PluginAppEventNotification appEventNotification)
        {
        }

        /// <summary>
        /// OnConnect event, called when a session is connected
        /// </summary>
        /// <param name="connectNotification">Message notification structure for protocol connect events</param>
        public virtual void OnConnect(PluginConnectEventNotification connectNotification)
        {
        }

        /// <summary>
        /// OnPrepareSession event, called before the user session is logged on
        /// </summary>
        /// <param name="prepareSessionNotification">Message notification structure for prepare session event</param>
        public virtual void OnPrepareSession(PluginPrepareSessionEventNotification prepareSessionNotification)
        {
        }

        /// <summary>
        /// OnLogOn event, called when a user has logged on and a session is created
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public virtual void OnLogOn(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// OnLogOnComplete event, called when a user has logged on, a session is created,
        /// and, if specified, the user logon script has completed running (need to enable a defaultlogon script manually
        /// in the configuration file)
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session event</param>
        public virtual void OnLogOnComplete(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// OnReconnect event, called when a session is reconnected
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public virtual void OnReconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// OnDisconnect event, called when a session is disconnected
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public virtual void OnDisconnect(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// OnLogOff event, called before a user session is logged off
        /// </summary>
        /// <param name="sessionEventNotification">Message notification structure for protocol session events</param>
        public virtual void OnLogOff(PluginSessionEventNotification sessionEventNotification)
        {
        }

        /// <summary>
        /// OnTerminateSession event, called when a session is terminated
        /// </summary>
        /// <param name="terminateNotification">Message notification structure for protocol terminate events</param>
        public virtual void OnTerminateSession(PluginTerminateEventNotification terminateNotification)
        {
        }
    }

    /// <summary>
    /// Class provides Plugin functionality for Director service service. 
    /// The Director service loads plugins that derive from this
    /// and use the interfaces to receive notification of events 
    /// from Director Service and reply to those events. The plugin writer
    /// should inherit from this class to provide plugin functionality for the Director service.
    /// </summary>
    public class VdaPlugin
    {
        /// <summary>
        /// Registers a command receiving event handler.
        /// </summary>
        /// <param name="commandReceiver">The command reciever</param>
        public void RegisterCommandReceiver(CommandReceiver commandReceiver)
        {
            // Only the OnReceive method of the given instance is registered; to remove it later
            // the same instance has to be passed to DeregisterCommandReceiver.
            CommandQueue.RegisterMessageFromBrokerEventHandler(commandReceiver.OnReceive);
        }

        /// <summary>
        /// De registers a command receiving event handler.
        /// </summary>
        /// <param name="commandReceiver">The command receiver</param>
        public void DeregisterCommandReceiver(CommandReceiver commandReceiver)
        {
            // Delegates built from a method group compare equal only when they target the same
            // instance, so passing a different CommandReceiver object here removes nothing
            // registered for the first one.
            CommandQueue.DeRegisterMessageFromBrokerEventHandler(commandReceiver.OnReceive);
        }

        /// <summary>
        /// Registers a Vda session event handler.
        /// </summary>
        /// <param name="sessionEventListener">The Vda session event listener</param>
        public void RegisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            // All ten session events are bound to the one listener instance; a subclass that
            // overrides only some handlers still receives the others through the empty base
            // methods.
            SessionNotifications.RegisterAppKilledEventHandler(sessionEventListener.OnApplicationKilled);
            SessionNotifications.RegisterAppLaunchEventHandler(sessionEventListener.OnApplicationLaunched);
            SessionNotifications.RegisterConnectEventHandler(sessionEventListener.OnConnect);
            SessionNotifications.RegisterDisconnectEventHandler(sessionEventListener.OnDisconnect);
            SessionNotifications.RegisterReconnectEventHandler(sessionEventListener.OnReconnect);
            SessionNotifications.RegisterLogonCompleteEventHandler(sessionEventListener.OnLogOnComplete);
            SessionNotifications.RegisterLogonEventHandler(sessionEventListener.OnLogOn);
            SessionNotifications.RegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);
            // The pre-logoff notification is routed to OnLogOff, which is why that handler runs
            // before the session is logged off.
            SessionNotifications.RegisterPreLogoffEventHandler(sessionEventListener.OnLogOff);
            SessionNotifications.RegisterTerminateEventHandler(sessionEventListener.OnTerminateSession);
        }

        /// <summary>
        /// De registers a Vda session event handler.
        /// </summary>
        /// <param name="sessionEventListener">The Vda session event listener</param>
        public void DeregisterSessionEventListener(SessionEventListener sessionEventListener)
        {
            // Deregistration must use the same listener instance that was registered, because each
            // handler delegate is matched by both method and target object.
            SessionNotifications.DeRegisterAppKilledEventHandler(sessionEventListener.OnApplicationKilled);
            SessionNotifications.DeRegisterAppLaunchEventHandler(sessionEventListener.OnApplicationLaunched);
            SessionNotifications.DeRegisterConnectEventHandler(sessionEventListener.OnConnect);
            SessionNotifications.DeRegisterDisconnectEventHandler(sessionEventListener.OnDisconnect);
            SessionNotifications.DeRegisterReconnectEventHandler(sessionEventListener.OnReconnect);
            SessionNotifications.DeRegisterLogonCompleteEventHandler(sessionEventListener.OnLogOnComplete);
            SessionNotifications.DeRegisterLogonEventHandler(sessionEventListener.OnLogOn);
            SessionNotifications.DeRegisterPrepareSessionEventHandler(sessionEventListener.OnPrepareSession);
            SessionNotifications.DeRegisterPreLogoffEventHandler(sessionEventListener.OnLogOff);
            SessionNotifications.DeRegisterTerminateEventHandler(sessionEventListener.OnTerminateSession);
        }
    }
}
