/*
 * Declares the tracing module for the agent. Its attributes give the module name and identifier,
 * the configuration keys for the log file and system event source, and a default source name.
 */
using System.ComponentModel;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Obrotro.Diagnostics;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    [RunInstaller(true)]
    [TracingModule("Obrotro.Authentication.VirtualSmartcard", "82BF7409-5281-46E0-A7DC-178554A0D5AF")]
    [LoggingSettings(LogFileKey = "Obrotro.Authentication.VirtualSmartcard.LogFileName",
                     EventSourceKey = "Obrotro.Authentication.VirtualSmartcard.SystemLog",
                     DefaultEventSourceName = "Obrotro.Authentication.VirtualSmartcard")]
    public class CdfModule : TraceModule
    {
    }
}
