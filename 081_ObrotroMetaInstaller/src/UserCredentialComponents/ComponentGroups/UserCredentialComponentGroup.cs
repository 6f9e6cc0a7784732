/*
 * Bundles the user credential service into one selectable unit with a localized name, hotkey,
 * description, a command-line name and the TCP ports it uses. Its only member is the
 * UserCredentialService obtained from the manager.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.UserCredential.Components;

namespace Obrotro.MetaInstaller.UserCredentialComponents.ComponentGroups
{
    public sealed class UserCredentialComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "USERCREDENTIALSERVICE";

        /// <summary>
        /// Single-entry list holding port 80. TcpPorts hands out this same instance, so changes
        /// made through the getter persist.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string>{ "80" };

        public UserCredentialComponentGroup(InstallationManager manager) : base(
            Properties.Resources.ComponentGroupUserCredentialService,
            Properties.Resources.ComponentGroupUserCredentialServiceHotkey,
            Properties.Resources.ComponentGroupUserCredentialServiceDescription, manager)
        {
        }

        public override string CommandLineName
        {
            get { return UserCredentialComponentGroup.CommandLineString; }
        }

        public override IList<string> TcpPorts
        {
            get { return _tcpPorts; }
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(UserCredentialService)));
        }
    }
}
