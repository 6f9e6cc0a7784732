using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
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
                // Connect with no timeout blocks until the service is listening, and because the
                // lock is held, other callers on this pipe wait as well.
                return Send("galretiaAppVSeviceBrokerAgentPipe", request, "SendBrokerAgentPipeMessage");
            }
        }

        // send to user listener
        public static Response SendUserPipeMessage(Request request)
        {
            lock (UserPipeThreadLock)
            {
                Logger.LogMessage("Sending User message to service...", "SendUserPipeMessage");
                return Send("galretiaAppVSeviceUserPipe", request, "SendUserPipeMessage");
            }
        }

        private static Response Send(string pipeName, Request request, string caller)
        {
            for (var attempt = 1; ; attempt++)
            {
                var pipeStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.WriteThrough, TokenImpersonationLevel.Impersonation);
                Logger.LogMessage("Waiting to connect to service...", caller);
                pipeStream.Connect();
                Logger.LogMessage("Connected to service.", caller);
                try
                {
                    // The stream is handed to the protocol helper and is not disposed here.
                    return ServiceBrokerProtocolHelper.SendRequest(request, pipeStream);
                }
                catch (IOException) when (attempt < 5 && Type.GetType("Mono.Runtime") != null)
                {
                    // Under Mono a pipe is a socket that takes a connection before the service waits for one: a
                    // connection made while the service closes its previous one is dropped unread, and is made again.
                    Thread.Sleep(100);
                }
            }
        }

        // UpdateIsolationGroups
        public static Response UpdateIsolationGroups()
        {
            Logger.LogEntry("UpdateIsolationGroups");
            try
            {
                // Sent through the broker agent pipe, not the user pipe.
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.UpdateIsolationGroupsRequest });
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
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.CleanupCacheRequest });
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
                return SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, MessageBody = applicationStartDetails });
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
                return SendUserPipeMessage(new Request { RequestTask = RequestTask.AddPackageWithUpdatedDynamicDeploymentFile, MessageBody = applicationStartDetails });
            }
            finally
            {
                Logger.LogExit("AddClientPackageFromUser");
            }
        }
    }
}
