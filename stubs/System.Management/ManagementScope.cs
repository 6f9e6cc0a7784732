// Stand-in for System.Management.ManagementScope and the option classes: a connection to a WMI namespace
// of this machine. Timeouts are kept but not needed.
using System.Runtime.InteropServices;

namespace System.Management
{
    /// <summary>
    /// Connect accepts only this machine and namespaces the repository knows; other servers fail
    /// with the COM error for an unreachable RPC server rather than being contacted.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope() : this(ManagementPath.DefaultPath)
        {
        }

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options)
        {
        }

        public ManagementScope(ManagementPath path) : this(path, null)
        {
        }

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path;
            if (path.NamespacePath == null)
            {
                path.NamespacePath = path.RelativePath ?? ManagementPath.DefaultPath.NamespacePath;
                path.RelativePath = null;
            }
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; set; }

        public ConnectionOptions Options { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>Only this machine is reachable; a namespace that nothing serves is "Invalid namespace".</summary>
        public void Connect()
        {
            var server = Path.Server;
            if (server != null && server != "." && !server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            if (!WmiRepository.NamespaceExists(Path.NamespacePath))
                throw new ManagementException(ManagementStatus.InvalidNamespace);
            IsConnected = true;
        }
    }

    public class ManagementNamedValueCollection
    {
    }

    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class ConnectionOptions : ManagementOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ObjectGetOptions : ManagementOptions
    {
        public ObjectGetOptions()
        {
        }

        /// <summary>
        /// The context and useAmendedQualifiers arguments are dropped, as are all but timeout in
        /// the EnumerationOptions constructor below.
        /// </summary>
        public ObjectGetOptions(ManagementNamedValueCollection context, TimeSpan timeout, bool useAmendedQualifiers)
        {
            Timeout = timeout;
        }
    }

    public class InvokeMethodOptions : ManagementOptions
    {
    }

    public class EnumerationOptions : ManagementOptions
    {
        public EnumerationOptions()
        {
        }

        public EnumerationOptions(ManagementNamedValueCollection context, TimeSpan timeout, int blockSize, bool rewindable,
            bool returnImmediatley, bool useAmendedQualifiers, bool ensureLocatable, bool prototypeOnly, bool directRead, bool enumerateDeep)
        {
            Timeout = timeout;
        }
    }
}
