using System.Collections.Generic;
using System.Configuration;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Rpc = Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// This configuration section must be present in the config file.
    /// </summary>
    public class CommandQueueConfigSection : ConfigurationSection
    {
        /// <summary>
        /// Every property below is IsRequired, so a config file missing any one of them fails when
        /// the section is loaded rather than silently using 0.
        /// </summary>
        [ConfigurationProperty("PayloadExpiration", IsRequired = true)]
        public int PayloadExpiration
        {
            // The casts rely on the ConfigurationProperty attribute's type conversion. A
            // non-numeric value in the file fails at load, not here.
            get { return (int)this["PayloadExpiration"]; }
            set { this["PayloadExpiration"] = value; }
        }

        [ConfigurationProperty("ExtendedExpiration", IsRequired = true)]
        public int ExtendedExpiration
        {
            get { return (int)this["ExtendedExpiration"]; }
            set { this["ExtendedExpiration"] = value; }
        }

        [ConfigurationProperty("CachedPayloads", IsRequired = true)]
        public int CachedPayloads
        {
            get { return (int)this["CachedPayloads"]; }
            set { this["CachedPayloads"] = value; }
        }

        [ConfigurationProperty("PermissibleLogonDuration", IsRequired = true)]
        public int PermissibleLogonDuration
        {
            get { return (int)this["PermissibleLogonDuration"]; }
            set { this["PermissibleLogonDuration"] = value; }
        }


        /// <summary>
        /// This is a double, while the other settings are int, so fractional values are accepted
        /// here.
        /// </summary>
        [ConfigurationProperty("IndividualLogonDurationMaxPercentage", IsRequired = true)]
        public double IndividualLogonDurationMaxPercentage
        {
            get { return (double)this["IndividualLogonDurationMaxPercentage"]; }
            set { this["IndividualLogonDurationMaxPercentage"] = value; }
        }
    }

    /// <summary>
    /// Base for plugins that talk to the broker queue. Derived types implement only the synchronous
    /// handler, and sending is shared.
    /// </summary>
    public abstract class CommandReceiver : IVdaPayloadSender
    {
        // This interface method is called from the thread provided by the Broker Command Queue.
        // It should complete fairly quickly so that the queue doesn't back up.
        // If more significant processing is required, a thread should be started to process the payload.
        public abstract Rpc.PluginSynchronousMessageResponseList OnSynchronousCommand(Rpc.PluginSynchronousMessageList messageList);

        // Send a command to the Broker.
        public void SendCommand(string commandName, string payload, bool urgent = false)
        {
            Rpc.PluginCommandQueueMessage message = new Rpc.PluginCommandQueueMessage(commandName, payload);
            // urgent defaults to false. Passing true is forwarded as-is to the broker queue.
            Rpc.CommandQueue.SendMessageToBroker(message, urgent);
        }
    }
}
