/*
 * Runs as a Windows service that listens on two named pipes, each on its own thread, and turns
 * each request into an App-V PowerShell call. OnStart launches both loops. Every pass of a loop
 * builds a fresh runspace, opens a single-instance pipe, serves exactly one request and one reply,
 * then closes the pipe and the runspace before looping. The broker-agent pipe accepts every admin
 * task, while the user pipe only adds packages. OnStop sets each thread's stop permission and
 * sends it a shutdown request over its own pipe, so each loop ends itself. OnStop then closes and
 * disposes both runspaces.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Obrotro.PZ.PowerShellManager;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using System.Configuration.Install;

namespace Obrotro.Service
{
    public class MiteTo : ServiceBase
    {
        /// <summary>
        /// Replaced on every broker-agent loop pass by CreateBrokerAgentRunspace and closed at the
        /// end of that pass. OnStop closes and disposes whichever one was created last.
        /// </summary>
        private Runspace brokerAgentRunspace;

        /// <summary>
        /// Same lifetime as brokerAgentRunspace, but owned by the user-pipe thread.
        /// </summary>
        private Runspace userRunspace;

        /// <summary>
        /// Loop control for the broker-agent thread. CanRun keeps the do-while going. IsRunning
        /// turns true once a pipe stream exists and false when the loop ends. CanStop must be true
        /// before a shutdown request is honoured. These flags are written by the service control
        /// thread and read by the pipe thread.
        /// </summary>
        private bool brokerAgentPipeCanRun = true;
        private bool brokerAgentPipeIsRunning = false;
        private bool brokerAgentPipeCanStop = false;

        /// <summary>
        /// The same three flags for the user-pipe thread, set and read in the same way.
        /// </summary>
        private bool userPipeCanRun = true;
        private bool userPipeIsRunning = false;
        private bool userPipeCanStop = false;

        private IContainer components;

        /// <summary>
        /// Sets the service name first. Any failure is logged instead of thrown, so the service
        /// object is still built, and the exit line is logged either way.
        /// </summary>
        public MiteTo()
        {
            try
            {
                InitializeComponent();
                Logger.LogEntry();
            }
            catch (Exception ex)
            {
                LogUnhandledException(ex);
            }
            finally
            {
                Logger.LogExit();
            }
        }

#pragma warning disable CA1031 // Do not catch general exception types
        /// <summary>
        /// Shared by the constructor, OnStart and OnStop, so every exception they catch is logged
        /// with the same text.
        /// </summary>
        private static void LogUnhandledException(Exception ex)
        {
            Logger.LogError("An unhandled exception occured while initializing the Obrotro AppV Service.", ex);
        }
#pragma warning restore CA1031 // Do not catch general exception types

        /// <summary>
        /// Only starts the two pipe threads and returns; the threads keep serving after OnStart
        /// finishes. A failure while starting them is logged and not passed on to the service
        /// controller.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Logger.LogEntry();

            try
            {
                StartNamedPipeServer();
            }
            catch (Exception ex)
            {
                LogUnhandledException(ex);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        protected override void OnStop()
        {
            Logger.LogEntry();

            try
            {
                // The pipe loops are asked to stop before the runspaces are closed and disposed.
                ShutdownPipeServer();

                CloseBrokerAgentRunspace();
                brokerAgentRunspace?.Dispose();
                CloseUserRunspace();
                userRunspace?.Dispose();
            }
            catch (Exception ex)
            {
                LogUnhandledException(ex);
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Each pipe thread is normally blocked in WaitForConnection, so stopping it means
        /// connecting as a client and sending ShutdownPipeServerRequest. Setting CanStop first is
        /// what makes the loop accept that request instead of answering with an error. A pipe whose
        /// thread never created its stream, with IsRunning still false, gets no request.
        /// </summary>
        private void ShutdownPipeServer()
        {
            if (brokerAgentPipeIsRunning)
            {
                brokerAgentPipeCanStop = true;

                // Through the plug-ins' own client, which makes a connection again that Mono drops while the pipe
                // closes its previous one (see AppVService).
                AppVService.SendBrokerAgentPipeMessage(new Request { RequestTask = RequestTask.ShutdownPipeServerRequest });
            }

            if (userPipeIsRunning)
            {
                userPipeCanStop = true;

                AppVService.SendUserPipeMessage(new Request { RequestTask = RequestTask.ShutdownPipeServerRequest });
            }
        }
        /// <summary>
        /// Called after every broker-agent request and again from OnStop. Only remoting-transport
        /// and invalid-state errors are caught and logged; any other exception reaches the caller.
        /// </summary>
        private void CloseBrokerAgentRunspace()
        {
            try
            {
                brokerAgentRunspace.Close();
            }
            catch (PSRemotingTransportException ex)
            {
                Logger.LogError("The Broker Agent runspace failed to close a remote session.", ex);
            }
            catch (InvalidRunspaceStateException ex)
            {
                Logger.LogError("The Broker Agent runspace is not in a state that allows it to be closed.", ex);
            }
        }
        /// <summary>
        /// Counterpart of CloseBrokerAgentRunspace for the user runspace, logging the same two
        /// exception types.
        /// </summary>
        private void CloseUserRunspace()
        {
            try
            {
                userRunspace.Close();
            }
            catch (PSRemotingTransportException ex)
            {
                Logger.LogError("The user runspace failed to close a remote session.", ex);
            }
            catch (InvalidRunspaceStateException ex)
            {
                Logger.LogError("The user runspace is not in a state that allows it to be closed.", ex);
            }
        }



        /// <summary>
        /// Resets each pipe's flags and starts one foreground thread per pipe. Each thread uses
        /// only its own runspace and flags, and serves one client at a time.
        /// </summary>
        private void StartNamedPipeServer()
        {
            // Reset before the thread starts, so the loop runs and shutdown requests are refused
            // until ShutdownPipeServer sets CanStop.
            brokerAgentPipeCanRun = true;
            brokerAgentPipeCanStop = false;
            ThreadStart brokerAgentPipeThreadStart = () =>
            {
                // Each pass handles exactly one connection. CanRun is checked only after the pipe
                // and runspace are closed, so a shutdown request is still answered before the
                // thread ends.
                do
                {
                    NamedPipeServerStream pipeServerStream = null;
                    try
                    {
                        // A new runspace with the App-V client module is built and opened for each
                        // request, so no PowerShell session state carries over from one client to
                        // the next.
                        CreateBrokerAgentRunspace();
                        brokerAgentRunspace.Open();
                        // The runspace field is passed by reference, so the helper works on this
                        // same field.
                        CommonAdminFunctions powerShell = new CommonAdminFunctions(ref brokerAgentRunspace);

                        // Mono has no pipe ACLs, no message mode and no Windows accounts: there the pipe is a byte-mode
                        // pipe without PipeSecurity (StreamString frames each message by its length either way).
                        var onMono = Type.GetType("Mono.Runtime") != null;
                        PipeSecurity ps = null;
                        if (!onMono)
                        {
                        // On Windows, read/write access is granted only to the account the service
                        // runs under and to the BrokerAgent service identity.
                        ps = new PipeSecurity();
                        ps.AddAccessRule(new PipeAccessRule(
                            WindowsIdentity.GetCurrent().User,
                            PipeAccessRights.ReadWrite, AccessControlType.Allow)
                        );
                        ps.AddAccessRule(new PipeAccessRule(
                            @"NT Service\BrokerAgent",
                            PipeAccessRights.ReadWrite, AccessControlType.Allow)
                        );
                        }

                        // One server instance, so a second client cannot connect while a request
                        // is being served. The pipe uses message mode on Windows and byte mode on
                        // Mono, with 1024-byte in and out buffers. ps is null on Mono, which
                        // leaves the pipe with default security.
                        pipeServerStream = new NamedPipeServerStream(
                            "galretiaAppVSeviceBrokerAgentPipe",
                            PipeDirection.InOut,
                            1,
                            onMono ? PipeTransmissionMode.Byte : PipeTransmissionMode.Message,
                            PipeOptions.WriteThrough,
                            1024,
                            1024,
                            ps);

                        // Set once a stream exists, so ShutdownPipeServer knows there is a pipe to
                        // send the shutdown request to. It stays true on later passes until the
                        // loop ends.
                        brokerAgentPipeIsRunning = true;

                        Logger.LogMessage($"Waiting for connection on thread {Thread.CurrentThread.ManagedThreadId}");

                        // Blocks this thread until a client connects; the shutdown request from
                        // ShutdownPipeServer arrives as one such client.
                        pipeServerStream.WaitForConnection();

                        StreamString ss = new StreamString(pipeServerStream);

                        // Only one request is read per connection. The reply is written back on
                        // the same stream, and then the pipe is closed in the outer finally.
                        var receiveMessage = ss.ReadString();
                        // If Deserialize throws, the inner try is never reached, so no reply is
                        // written and the outer catch logs the failure.
                        var incomingRequest = ServiceBrokerProtocolHelper.Deserialize<Request>(receiveMessage);

                        // The default reply, with an empty body and ResponseCode.None, is sent for
                        // every task that succeeds; the catch below replaces it on failure.
                        var sendMessage = new Response { MessageBody = string.Empty, ResponseCode = ResponseCode.None };
                        var response = sendMessage;
                        Logger.LogMessage($"Received new message from Broker Agent Plugin. Type={incomingRequest.RequestTask} MessageBody={incomingRequest.MessageBody}");
                        try
                        {
                            // Every admin task is allowed on this pipe. Where the helper takes an
                            // argument, the request body is passed as it is. Any exception from
                            // the helper becomes an error reply instead of ending the thread.
                            switch (incomingRequest.RequestTask)
                            {
                                case RequestTask.AddPackageWithUpdatedDynamicDeploymentFile:
                                    powerShell.AddPackageWithUpdatedDynamicDeploymentFile(incomingRequest.MessageBody);
                                    response = sendMessage;
                                    break;

                                case RequestTask.AddPublishingServerRequest:
                                    powerShell.AddPublishingServer(incomingRequest.MessageBody);
                                    response = sendMessage;
                                    break;

                                case RequestTask.UpdateIsolationGroupsRequest:
                                    powerShell.UpdateIsolationGroups();
                                    response = sendMessage;
                                    break;

                                case RequestTask.RemoveAllPublishingServersRequest:
                                    powerShell.RemoveAllPublishingServers();
                                    response = sendMessage;
                                    break;

                                case RequestTask.CleanupCacheRequest:
                                    powerShell.CleanupAppVCache();
                                    response = sendMessage;
                                    break;

                                // Honoured only after ShutdownPipeServer has set CanStop. Clearing
                                // CanRun lets this pass reply and clean up, and then the do-while
                                // exits. Before that, the request gets an error reply and the loop
                                // goes on.
                                case RequestTask.ShutdownPipeServerRequest:
                                    if (brokerAgentPipeCanStop)
                                    {
                                        brokerAgentPipeCanRun = false;
                                        Logger.LogMessage("Shutting down named pipe server thread on request.");
                                        response = sendMessage;
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException("The named pipe server is not authorised to stop at this point.");
                                    }
                                    break;

                                // An unknown task is answered with an error that quotes the raw
                                // message.
                                default:
                                    throw new InvalidOperationException(string.Format("Unknown message received from Broker Agent Plugin: {0}", receiveMessage));
                            }
                        }

#pragma warning disable CA1031 // Do not catch general exception types
                        catch (Exception ex)
                        {
                            // The exception text goes back to the client in the reply body. It is
                            // logged as a message, not an error.
                            string errorMessage = string.Format("Error occured while running protocol request: {0}", ex.Message);
                            Logger.LogMessage(errorMessage);
                            response = new Response
                            {
                                ResponseCode = ResponseCode.Error,
                                MessageBody = errorMessage
                            };
                        }
#pragma warning restore CA1031 // Do not catch general exception types
                        finally
                        {
                            // The reply is written whether the task succeeded or failed, so every
                            // request that was parsed gets an answer. A failure while writing
                            // falls to the outer catch.
                            Logger.LogMessage(string.Format("Sending response of '{0}' type='{1}'", response.MessageBody, response.ResponseCode));
                            ss.WriteString(ServiceBrokerProtocolHelper.Serialize(response));
                        }

                    }
                    catch (IdentityNotMappedException ex)
                    {
                        Logger.LogError(
                            string.Format(
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}",
                                ex.Message,
                                ex.StackTrace));
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                    catch (Exception ex)
                    {
                        // Any other failure, from building the runspace to writing the reply, is
                        // logged. The loop then continues unless CanRun was cleared.
                        Logger.LogError(
                            string.Format(
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}",
                                ex.Message,
                                ex.StackTrace));
                    }
#pragma warning restore CA1031 // Do not catch general exception types
                    finally
                    {
                        // Runs after every pass, success or failure, so each connection's pipe and
                        // runspace are closed before the next pass creates new ones.
                        Logger.LogMessage("Finished with connection...");
                        if (pipeServerStream != null)
                        {
                            Logger.LogMessage("Closing server pipe.");
                            pipeServerStream.Close();
                        }

                        CloseBrokerAgentRunspace();
                    }
                }
                while (brokerAgentPipeCanRun);

                // Cleared only after the loop ends, so a later ShutdownPipeServer call skips this
                // pipe.
                brokerAgentPipeIsRunning = false;
            };

            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // its loop ends.
            new Thread(brokerAgentPipeThreadStart).Start();

            userPipeCanRun = true;
            userPipeCanStop = false;
            // Mirrors the broker-agent loop on a second pipe. This pipe accepts any authenticated
            // user but only serves package additions and shutdown.
            ThreadStart userPipeThreadStart = () =>
            { 
                do
                {
                    NamedPipeServerStream pipeServerStream = null;
                    try
                    {
                        // This thread uses its own runspace, so a user request never shares
                        // PowerShell state with a broker-agent request.
                        CreateUserRunspace();
                        userRunspace.Open();
                        CommonAdminFunctions powerShell = new CommonAdminFunctions(ref userRunspace);

                        // Mono has no pipe ACLs, no message mode and no Windows accounts: there the pipe is a byte-mode
                        // pipe without PipeSecurity (StreamString frames each message by its length either way).
                        var onMono = Type.GetType("Mono.Runtime") != null;
                        PipeSecurity ps = null;
                        if (!onMono)
                        {
                        ps = new PipeSecurity();
                        ps.AddAccessRule(new PipeAccessRule(
                            WindowsIdentity.GetCurrent().User,
                            PipeAccessRights.ReadWrite, AccessControlType.Allow)
                        );
                        // Grants every authenticated user read/write access, where the
                        // broker-agent pipe grants the BrokerAgent service account. This SID is a
                        // well-known one, so no account-name lookup is needed.
                        ps.AddAccessRule(new PipeAccessRule(
                            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                            PipeAccessRights.ReadWrite, AccessControlType.Allow)
                        );
                        }

                        pipeServerStream = new NamedPipeServerStream(
                            "galretiaAppVSeviceUserPipe",
                            PipeDirection.InOut,
                            1,
                            onMono ? PipeTransmissionMode.Byte : PipeTransmissionMode.Message,
                            PipeOptions.WriteThrough,
                            1024,
                            1024,
                            ps);

                        // Tells ShutdownPipeServer that this pipe exists and can receive the
                        // shutdown request.
                        userPipeIsRunning = true;

                        Logger.LogMessage($"Waiting for connection on thread {Thread.CurrentThread.ManagedThreadId}");

                        pipeServerStream.WaitForConnection();

                        StreamString ss = new StreamString(pipeServerStream);

                        var receiveMessage = ss.ReadString();
                        var incomingRequest = ServiceBrokerProtocolHelper.Deserialize<Request>(receiveMessage);

                        var sendMessage = new Response { MessageBody = string.Empty, ResponseCode = ResponseCode.None };
                        var response = sendMessage;
                        Logger.LogMessage($"Received new message from user. Type={incomingRequest.RequestTask} MessageBody={incomingRequest.MessageBody}");
                        try
                        {
                            switch (incomingRequest.RequestTask)
                            {
                                case RequestTask.AddPackageWithUpdatedDynamicDeploymentFile:
                                    powerShell.AddPackageWithUpdatedDynamicDeploymentFile(incomingRequest.MessageBody);
                                    response = sendMessage;
                                    break;

                                // Admin tasks are refused on this pipe. The
                                // UnauthorizedAccessException becomes an error reply that quotes
                                // the raw request.
                                case RequestTask.AddPublishingServerRequest:
                                    throw new UnauthorizedAccessException($"The user pipe does not have permission to process this request: {receiveMessage}");

                                case RequestTask.UpdateIsolationGroupsRequest:
                                    throw new UnauthorizedAccessException($"The user pipe does not have permission to process this request: {receiveMessage}");

                                case RequestTask.RemoveAllPublishingServersRequest:
                                    throw new UnauthorizedAccessException($"The user pipe does not have permission to process this request: {receiveMessage}");

                                case RequestTask.CleanupCacheRequest:
                                    throw new UnauthorizedAccessException($"The user pipe does not have permission to process this request: {receiveMessage}");

                                // As on the other pipe, only honoured once OnStop has set
                                // userPipeCanStop; earlier it gets an error reply.
                                case RequestTask.ShutdownPipeServerRequest:
                                    if (userPipeCanStop)
                                    {
                                        userPipeCanRun = false;
                                        Logger.LogMessage("Shutting down named pipe server thread on request.");
                                        response = sendMessage;
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException("The named pipe server is not authorised to stop at this point.");
                                    }
                                    break;

                                default:
                                    throw new InvalidOperationException(string.Format("Unknown message received from broker plugin: {0}", receiveMessage));
                            }
                        }
#pragma warning disable CA1031 // Do not catch general exception types
                        catch (Exception ex)
                        {
                            string errorMessage = string.Format("Error occured while running protocol request: {0}", ex.Message);
                            Logger.LogMessage(errorMessage);
                            response = new Response
                            {
                                ResponseCode = ResponseCode.Error,
                                MessageBody = errorMessage
                            };
                        }
#pragma warning restore CA1031 // Do not catch general exception types
                        finally
                        {
                            Logger.LogMessage(string.Format("Sending response of '{0}' type='{1}'", response.MessageBody, response.ResponseCode));
                            ss.WriteString(ServiceBrokerProtocolHelper.Serialize(response));
                        }

                    }
                    catch (IdentityNotMappedException ex)
                    {
                        Logger.LogError(
                            string.Format(
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}",
                                ex.Message,
                                ex.StackTrace));
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            string.Format(
                                "Unexpected exception occured setting up named pipe. Message = '{0}', StackTrace = {1}",
                                ex.Message,
                                ex.StackTrace));
                    }
#pragma warning restore CA1031 // Do not catch general exception types
                    finally
                    {
                        Logger.LogMessage("Finished with connection...");
                        if (pipeServerStream != null)
                        {
                            Logger.LogMessage("Closing server pipe.");
                            pipeServerStream.Close();
                        }

                        // Closed on every pass, so the next pass's CreateUserRunspace replaces a
                        // runspace that is already closed.
                        CloseUserRunspace();
                    }
                }
                while (userPipeCanRun);

                userPipeIsRunning = false;
            };

            new Thread(userPipeThreadStart).Start();
        }
        /// <summary>
        /// Builds a default session with the App-V client module imported from its fixed install
        /// path and an AuthorizationManager under the shell id MiteTo. The new runspace replaces
        /// whatever the field held before. The caller must open it.
        /// </summary>
        private void CreateBrokerAgentRunspace()
        {
            var sessionState = InitialSessionState.CreateDefault();
            sessionState.AuthorizationManager = new AuthorizationManager("MiteTo");
            sessionState.ImportPSModule(new[] { @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1" });
            brokerAgentRunspace = RunspaceFactory.CreateRunspace(sessionState);
        }

        /// <summary>
        /// The same setup as CreateBrokerAgentRunspace, but stored in the user runspace field, so
        /// the two pipes never share a runspace.
        /// </summary>
        private void CreateUserRunspace()
        {
            var sessionState = InitialSessionState.CreateDefault();
            sessionState.AuthorizationManager = new AuthorizationManager("MiteTo");
            sessionState.ImportPSModule(new[] { @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1" });
            userRunspace = RunspaceFactory.CreateRunspace(sessionState);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The same name the installer registers and the shell id the runspace builders pass to
        /// AuthorizationManager; all three are separate literals.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "MiteTo";
        }
    }
}
