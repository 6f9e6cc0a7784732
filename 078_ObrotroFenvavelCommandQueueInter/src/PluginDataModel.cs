/*
 * Defines the objects handed to plugin callbacks: one notification class per kind of event raised
 * by SessionNotifications, plus the request and response lists for CommandQueue's synchronous
 * calls. The synchronous types are marked Serializable so .NET runtime serialization can handle
 * them. Their list constructors start with empty lists rather than null.
 */
using System;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// DataModel data structure that will be used 
    /// to communicate with plugins (mainly registration events)
    /// Refer to connector-plugin-registration state chart
    /// </summary>
    public class PluginRegistrationEventNotification
    {
        public PluginRegistrationEvent RegistrationEvent { get; set; }
    }

    public class PluginConnectEventNotification
    {
        public PluginProtocol Protocol { get; set; }
    }

    public class PluginSessionEventNotification
    {
        /// <summary>
        /// Identifies the session for logon, logon-complete, pre-logoff, disconnect and reconnect
        /// events, which share this type.
        /// </summary>
        public Guid SessionKey { get; set; }
    }

    public class PluginTerminateEventNotification
    {
        public Guid SessionKey { get; set; }
        /// <summary>
        /// Set only for terminate events, from the reasonCode argument of NotifySessionEvent.
        /// </summary>
        public PluginTerminateReasonCode TerminateReasonCode { get; set; }
    }

    public class PluginAppEventNotification
    {
        public Guid SessionKey { get; set; }
        public String BrowserName { get; set; }  // name of browser associated with element
    }

    public class PluginPrepareSessionEventNotification
    {
        public Guid SessionKey { get; set; }
        public bool IsReconnect { get; set; }
        public String Domain { get; set; }
        public String UserName { get; set; }
        public String LaunchToken { get; set; }
        public Boolean Success { get; set; }
    }

    public class PluginValidateSessionEventNotification
    {
        public Guid SessionKey { get; set; }
        public PluginValidateTicketExchangeResult IsValidated { get; set; }
        public DateTime ValidationResponseTimeStamp { get; set; }
        public bool IsReconnect { get; set; }
    }

    [Serializable]
    public class PluginSynchronousMessage
    {
        public String CommandName { get; set; }
        /// <summary>
        /// Raw bytes whose layout is agreed per CommandName between caller and plugin; nothing in
        /// this type interprets them.
        /// </summary>
        public byte[] Message { get; set; }

        public PluginSynchronousMessage(String cmdName, byte[] msg)
        {
            CommandName = cmdName;
            Message = msg;
        }
    }

    [Serializable]
    public class PluginSynchronousMessageList
    {
        public System.Collections.Generic.List<PluginSynchronousMessage> MessageList { get; set; }

        public PluginSynchronousMessageList()
        {
            // Starts empty so callers can Add requests without a null check.
            MessageList = new System.Collections.Generic.List<PluginSynchronousMessage>();
        }
    }

    [Serializable]
    public class PluginSynchronousMessageResponse
    {
        /// <summary>
        /// Always one of Ok, Fail or InvalidCommand, because every alias in the enum maps onto one
        /// of those three values.
        /// </summary>
        public PluginSynchronousMessageSuccessStatus Status { get; set; }
        public String ErrorMessage { get; set; }
        public byte[] Message { get; set; }

        public PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus sStatus, String errMsg, byte[] msg)
        {
            Status = sStatus;
            ErrorMessage = errMsg;
            Message = msg;
        }
    }

    [Serializable]
    public class PluginSynchronousMessageResponseList
    {
        public System.Collections.Generic.List<PluginSynchronousMessageResponse> ResponseList { get; set; }

        public PluginSynchronousMessageResponseList()
        {
            ResponseList = new System.Collections.Generic.List<PluginSynchronousMessageResponse>();
        }
    }

}
