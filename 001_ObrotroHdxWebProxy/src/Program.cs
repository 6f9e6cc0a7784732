using System;
using System.Diagnostics;
using System.Net.Sockets;
using Obrotro.GroupPolicy.GpfxObjects;

namespace Obrotro.HdxWebProxy
{
    class Program
    {
        /// <summary>
        /// Session ID 0 is logged as an error but startup continues.
        /// </summary>
        static int Main(String[] args)
        {
            // Get and validate current session ID to ensure consistency between PortForwardingService
            // and HDXWebProxy
            sessionID = Process.GetCurrentProcess().SessionId;
            if (sessionID == 0)
            {
                CdfLogger.TraceError("Failed to get session ID.");
            }

            var commandLineConfig = new CommandLineConfig(args);
            if (!commandLineConfig.isValid())
            {
                commandLineConfig.outputHelp();
                return -1;
            } 

            // activate logging
            DebugLogger.instance.initialize();
            DebugLogger.instance.Emit(Guid.Empty, "portForwardingServicePid=" + commandLineConfig.PortForwardingServicePid, CdfMsgType.MESSAGE);
            DebugLogger.instance.Emit(Guid.Empty, "anonymousPipeWriteHandle=" + commandLineConfig.AnonymousPipeWriteHandle, CdfMsgType.MESSAGE);

            // Port 0 lets the system choose a free port, which is then reported to the parent
            // through the pipe.
            HdxProxyListener proxyListener = new HdxProxyListener(commandLineConfig.PortForwardingServicePid, 0);
            // when each process start, it sends its listening port number to the parent process via
            // this handle
            proxyListener.sendListeningPortNumberToParentProcess(commandLineConfig.AnonymousPipeWriteHandle);

            // Register for Policy Changed events in registry
            PortForwardingPolicy.addObserver(proxyListener);
            // The resolver observes the policy and the listener observes the resolver. Both
            // observers must be registered before start() sends the first notification.
            PortForwardingPolicy.addObserver(PacRouteResolver.instance());
            PacRouteResolver.instance().setObserver(proxyListener);
            PortForwardingPolicy.start();

            // Blocks here, accepting browser connections.
            proxyListener.acceptConnections();
            return 0;
        }

        public static int sessionID = 0;
    }
}
