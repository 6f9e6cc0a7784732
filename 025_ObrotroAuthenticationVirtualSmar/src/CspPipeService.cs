using System;
using System.IO;
using System.ServiceModel;
using System.Security.Principal;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Pipes;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    /// <summary>
    /// Per-session pipe server. The pipe name embeds this agent's session id, so each session gets
    /// its own pipe.
    /// </summary>
    public class CspPipeService : NamedPipeService
    {
        private const string PipeNameTemplate = "Obrotro_VirtualSmartcard_Agent_{0}";
        private const int MaxConcurrentInstances = 10;
        private const string TracingTag = "VSCA";

        private readonly string _pipeName;
        private readonly int _agentSessionId;

        /// <summary>
        /// {0} is replaced with the agent's own user SID in GetSddl.
        /// </summary>
        private const string PipeSddlTemplate =
            "D:(A;;0x1f019f;;;{0})" // Ace 1: Grant CLIENT_INTERACTIVE_ACCESS + Read + Write + Synchronize
            + "(A;;0x1f019f;;;AC)" // Ace 2: Grant ALL_APP_PACKAGES Full Access // Used so the VDA has sufficient rights to access the pipe via GetProcessInformation call
            + "S:(ML;;NW;;;LW)"; // SACL (No-Write-Up for process running at Low Integrity Level)

        private const string PipeSddlTemplateWin7 =
            "D:(A;;0x1f019f;;;{0})" // Ace 1: Grant CLIENT_INTERACTIVE_ACCESS + Read + Write + Synchronize
            + "S:(ML;;NW;;;LW)"; // SACL (No-Write-Up for process running at Low Integrity Level)
        private readonly string _pipeSddl;

        /// <summary>
        /// Sets the pipe name and the SDDL here, before any pipe instance can be created.
        /// </summary>
        public CspPipeService() : base(TracingTag, null, 1)
        {
            _agentSessionId = Utils.GetSessionId();
            _pipeName = string.Format(PipeNameTemplate, _agentSessionId);
            SetPipeName(_pipeName);

            _pipeSddl = GetSddl();

            Logging.TraceInformation( "CspPipeService::Start Opening Pipe [{0}] with ACL [{1}] OS Version [{2}]", _pipeName, _pipeSddl, Environment.OSVersion.Version);
        }

        protected override IPipeInstance CreatePipeInstance()
        {
            return new NativeNamedPipeServerStream(_pipeName, MaxConcurrentInstances, _pipeSddl);
       }

        protected override void HandleMessage(IPipeInstance pipeInstance)
        {
            // Called when a client connects
            var pipeStream = (NativeNamedPipeServerStream)pipeInstance;
            var message = NamedPipeMessage.Deserialize(pipeStream);

            // Passes the agent's session id so the session can compare it with the caller.
            var session = new NamedPipeSession(pipeStream, message, _agentSessionId);

            // Impersonate the client and validate its identity
            pipeStream.RunAsClient(session.CheckCaller);

            session.Process();
        }

        protected override void SendNoOp(Stream stream)
        {
            new NopMessage().Serialize(stream);
        }

        private static bool IsWin7()
        {
            // Version 6.2 and above omits the app-package ACE, so Windows 7 and earlier use the
            // template without it.
            return Environment.OSVersion.Version < new Version(6, 2);
        }

        private static string GetSddl()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return string.Format(IsWin7() ? PipeSddlTemplateWin7 : PipeSddlTemplate, identity.User.Value);
            }
        }
    }
}
