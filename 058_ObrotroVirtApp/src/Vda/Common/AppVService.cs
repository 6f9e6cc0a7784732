using System.IO.Pipes;
using System.Security.Principal;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    public static class AppVService
    { 
        /// <summary>
        /// Each pipe has its own lock, so broker agent and user requests can run at the same time,
        /// but calls on one pipe are serialized.
        /// </summary>
        static readonly object BrokerAgentPipeThreadLock = new object();
        static readonly object UserPipeThreadLock = new object();

        // send to broker agent listener
        public static Response SendBrokerAgentPipeMessage(Request request)
        {
            lock (BrokerAgentPipeThreadLock)
            {
                Logger.LogMessage("Sending Broker Agent message to service...", "SendBrokerAgentPipeMessage");
                // Impersonation level allows the service to act as the calling identity. The pipe
                // name must match the server side exactly.
                var pipeStream = new NamedPipeClientStream(".", "galretiaAppVSeviceBrokerAgentPipe", PipeDirection.InOut, PipeOptions.WriteThrough, TokenImpersonationLevel.Impersonation);
                Logger.LogMessage("Waiting to connect to service...", "SendBrokerAgentPipeMessage");
                // Connect with no timeout blocks until the service is listening, and because the
                // lock is held, other callers on this pipe wait as well.
                pipeStream.Connect();
                Logger.LogMessage("Connected to service.", "SendBrokerAgentPipeMessage");
                // The stream is handed to the protocol helper and is not disposed here.
                return ServiceBrokerProtocolHelper.SendRequest(request, pipeStream);
            }
        }

        // send to user listener
        public static Response SendUserPipeMessage(Request request)
        {
            lock (UserPipeThreadLock)
            {
                Logger.LogMessage("Sending User message to service...", "SendUserPipeMessage");
                var pipeStream = new NamedPipeClientStream(".", "galretiaAppVSeviceUserPipe", PipeDirection.InOut, PipeOptions.WriteThrough, TokenImpersonationLevel.Impersonation);
                Logger.LogMessage("Waiting to connect to service...", "SendUserPipeMessage");
                pipeStream.Connect();
                Logger.LogMessage("Connected to service.", "SendUserPipeMessage");
                return ServiceBrokerProtocolHelper.SendRequest(request, pipeStream);
            }
        }

        // UpdateIsolationGroups
        public static Response UpdateIsolationGroups()
        {
            Logger.LogEntry("UpdateIsolationGroups");
            try
            {
                // Sent through the broker agent pipe, not the user pipe.
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.UpdateIsolationGroups });
            }
            finally
            {
                Logger.LogExit("UpdateIsolationGroups");
            }
        }

        // CleanUpAppVCache
        public static Response CleanUpAppVCache()
        {
            Logger.LogEntry("CleanUpAppVCache");
            try
            {
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.CleanupCache });
            }
            finally
            {
                Logger.LogExit("CleanUpAppVCache");
            }
        }

        // Add Client Package from Broker Agent
        public static Response AddClientPackageFromBrokerAgent(string applicationStartDetails)
        {
            Logger.LogEntry("AddClientPackageFromBrokerAgent");
            try
            {
                // Uses the broker agent pipe. AddClientPackageFromUser sends the same task through
                // the user pipe.
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.AddClientPackage, MessageBody = applicationStartDetails });
            }
            finally
            {
                Logger.LogExit("AddClientPackageFromBrokerAgent");
            }
        }

        // Add Client Package from User
        public static Response AddClientPackageFromUser(string applicationStartDetails)
        {
            Logger.LogEntry("AddClientPackageFromUser");
            try
            {
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.AddClientPackage, MessageBody = applicationStartDetails });
            }
            finally
            {
                Logger.LogExit("AddClientPackageFromUser");
            }
        }
    }
}
