using System;
using System.Reflection;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.Ica;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// The ICA client of a session: what the client told the session (its session parameters) and the
    /// client port policy. Each part is read on its own; a failure leaves that part null and sets LastError.
    /// </summary>
    internal class Client
    {
        public Client(SessionIdentifier sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            int sessionID = (int)(sessionIdentifier.ID ?? 0);
            try
            {
                Settings = new _Settings(new SessionParametersAccessors(sessionID));
            }
            catch (Exception ex)
            {
                LastError = "Failed to read the client settings: " + ex.Message;
                trace.Except(ex);
            }
            try
            {
                Policy = new _Policy(new VirtualChannelAccessors(sessionID));
            }
            catch (Exception ex)
            {
                LastError = "Failed to read the client policy: " + ex.Message;
                trace.Except(ex);
            }
            trace.Exit();
        }

        public string LastError { get; private set; }

        public _Settings Settings { get; private set; }

        public _Policy Policy { get; private set; }

        internal class _Settings
        {
            public _Settings(SessionParametersAccessors parameters)
            {
                Name = parameters.ClientName;
                Address = parameters.ClientAddress;
                BuildNumber = parameters.ClientBuildNumber;
                Version = parameters.ClientVersion;
                HardwareId = (uint)parameters.ClientHardwareId;
                ProductId = parameters.ClientProductId;
                InternetClient = parameters.InternetClient;
            }

            public string Name { get; private set; }
            public string Address { get; private set; }
            public int BuildNumber { get; private set; }
            public string Version { get; private set; }
            public ulong HardwareId { get; private set; }
            public int ProductId { get; private set; }
            public bool InternetClient { get; private set; }
        }

        internal class _Policy
        {
            public _Policy(VirtualChannelAccessors policy)
            {
                AutoConnectClientComPorts = policy.AutoConnectClientComPorts;
                AutoConnectClientLptPorts = policy.AutoConnectClientLptPorts;
            }

            public bool AutoConnectClientComPorts { get; private set; }
            public bool AutoConnectClientLptPorts { get; private set; }
        }
    }
}
