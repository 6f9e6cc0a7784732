using System;
using System.Threading;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Pipeline.BaseClasses;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// Callback function to gather controller info for each DB
    /// </summary>
    /// <param name="controllerName">Name of the controller</param>
    /// <param name="dnsName">Dns name of the controller</param>
    /// <param name="osType">The OS Type used</param>
    /// <param name="machineSid">The machine SID</param>
    /// <param name="uuid">The uuid</param>
    internal delegate void ControllerInfoSender(String controllerName, string dnsName, string osType, string machineSid, Guid uuid);
}
