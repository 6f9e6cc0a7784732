/*
 * Defines the read-only WMI properties shared by the singleton and per-session client classes,
 * each read from the protected Client object that a derived constructor creates. Identity values
 * come from the client's Settings and the two port flags from its Policy. Every getter checks the
 * client and the part it needs for null and falls back to null, 0 or false, so an instance whose
 * construction failed still reads as empty instead of throwing.
 */
using System.Management.Instrumentation;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [ManagementEntity(Name = "Obrotro_Client_Base")]
    internal class Obrotro_Client_Base : Obrotro_Provider
    {
        /// <summary>
        /// Stays null when the derived constructor's Client creation throws; each probe below tests
        /// for that.
        /// </summary>
        protected Client _client;

        [ManagementProbe]
        public string Name
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.Name : null; }
        }

        [ManagementProbe]
        public string Address
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.Address : null; }
        }

        [ManagementProbe]
        public int BuildNumber
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.BuildNumber : 0; }
        }

        [ManagementProbe]
        public string Version
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.Version : null; }
        }

        [ManagementProbe]
        public ulong HardwareId
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.HardwareId : 0; }
        }

        [ManagementProbe]
        public int ProductId
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.ProductId : 0; }
        }

        [ManagementProbe]
        public bool InternetClient
        {
            get { return ((_client != null) && (_client.Settings != null)) ? _client.Settings.InternetClient : false; }
        }

        /// <summary>
        /// Policy is checked separately from Settings, so the port flags can read false while the
        /// Settings values are filled, and the reverse.
        /// </summary>
        [ManagementProbe]
        public bool Policy_AutoConnectClientComPorts
        {
            get { return ((_client != null) && (_client.Policy != null)) ? _client.Policy.AutoConnectClientComPorts : false; }
        }

        [ManagementProbe]
        public bool Policy_AutoConnectClientLptPorts
        {
            get { return ((_client != null) && (_client.Policy != null)) ? _client.Policy.AutoConnectClientLptPorts : false; }
        }
    }
}
