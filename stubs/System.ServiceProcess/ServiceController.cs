// Stand-in for System.ServiceProcess.ServiceController, the client of the Windows service control manager,
// which these machines lack (Mono's throws NotImplementedException off Windows). The installed services are
// the keys under HKLM\SYSTEM\CurrentControlSet\Services in Mono's registry, where Windows keeps them; a name
// not there throws InvalidOperationException. One whose Start value is 2 (automatic) counts as running until
// stopped, any other as stopped. Start and Stop change that state in this process only: no program is run.
// Each one that is made has the firewall stand-in (stubs/Interop.NetFwTypeLib) register the firewall's service,
// MpsSvc, if absent: the firewall is installed here as that stand-in. Only this machine's services are
// seen; MachineName is kept.
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StopPending = 3, Running = 4 }

    public enum ServiceStartMode { Automatic = 2 }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private static readonly Dictionary<string, ServiceControllerStatus> states =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        public ServiceController()
        {
            MachineName = ".";
            NetFwTypeLib.Store.RegisterService();
        }

        public ServiceController(string name) : this() { ServiceName = name; }

        public string MachineName { get; set; }

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (states)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName))
                    {
                        if (key == null)
                            throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '" + MachineName + "'.");
                        ServiceControllerStatus status;
                        if (states.TryGetValue(ServiceName, out status))
                            return status;
                        return Equals(key.GetValue("Start"), 2) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    }
                }
            }
        }

        public void Start() { Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, "start"); }

        public void Stop() { Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped, "stop"); }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to, string verb)
        {
            lock (states)
            {
                if (Status != from)
                    throw new InvalidOperationException("Cannot " + verb + " service " + ServiceName + " on computer '" + MachineName + "'.");
                states[ServiceName] = to;
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        /// <summary>Nothing is cached: Status is read each time.</summary>
        public void Refresh() { }

        public void Dispose() { }
    }
}
