/*
 * Works on the current profile of the Windows firewall through the NetFwTypeLib COM interfaces,
 * fetching the profile anew on each use. Port rules are grouped by a shared name so they can be
 * replaced or removed together; the program rule is tied to the entry assembly's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NetFwTypeLib;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>Opens and closes the Windows firewall for a service: its TCP ports, or the whole executable.</summary>
    public static class Firewall
    {
        /// <summary>Opens the given TCP ports under the name, replacing the ports opened under it before.</summary>
        public static void SetPortExclusions(string name, IEnumerable<ushort> ports)
        {
            // Clearing first makes this replace rather than add: ports 80 and 443 set after 80 and
            // 8080 leave only 80 and 443.
            RemovePortExclusions(name);
            var openPorts = Profile.GloballyOpenPorts;
            foreach (var port in ports)
            {
                // Every rule is TCP, open to all addresses and both IP versions.
                INetFwOpenPort openPort = new NetFwOpenPort();
                openPort.Name = name;
                openPort.Port = port;
                openPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                openPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
                openPort.IpVersion = NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;
                openPorts.Add(openPort);
            }
        }

        public static void RemovePortExclusions(string name)
        {
            var openPorts = Profile.GloballyOpenPorts;
            // ToList copies the matches before any removal, so the collection is not changed while
            // it is being enumerated.
            foreach (var openPort in openPorts.Cast<INetFwOpenPort>().Where(p => p.Name == name).ToList())
            {
                openPorts.Remove(openPort.Port, openPort.Protocol);
            }
        }

        public static void AddExclusionForCallingExecutable()
        {
            INetFwAuthorizedApplication application = new NetFwAuthorizedApplication();
            // Named after the executable's file name without extension, but matched on removal by
            // its full path.
            application.Name = Path.GetFileNameWithoutExtension(CallingExecutable);
            application.ProcessImageFileName = CallingExecutable;
            application.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
            application.IpVersion = NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;
            application.Enabled = true;
            Profile.AuthorizedApplications.Add(application);
        }

        public static void RemoveExclusionForCallingExecutable()
        {
            // Removal goes by image path, so it undoes the rule added above for the same entry
            // assembly.
            Profile.AuthorizedApplications.Remove(CallingExecutable);
        }

        private static string CallingExecutable
        {
            // The entry assembly's Location is the full file path of the running program.
            get { return Assembly.GetEntryAssembly().Location; }
        }

        private static INetFwProfile Profile
        {
            get { return new NetFwMgr().LocalPolicy.CurrentProfile; }
        }
    }
}
