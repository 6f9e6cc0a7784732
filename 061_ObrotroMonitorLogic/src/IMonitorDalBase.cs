using System;
using Obrotro.Fma.Sdk.Dal;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Notifications.PowerShell;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.Apm;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Data access calls for the list of enabled features. The DAL attribute marks each member as
    /// an insert or a select, and TraceIn records the incoming feature list in the trace.
    /// </summary>
    public interface IMonitorDalBase
    {
        /// <summary>
        /// UpdateEnabledFeatures
        /// </summary>
        /// <param name="features">Input list of enabled features</param>
        [DAL(Call.Insert)]
        void UpdateEnabledFeatures([TraceIn] string[] features);

        /// <summary>
        /// Get EnabledFeatures
        /// </summary>
        /// <returns>Array with the list of enabled features</returns>
        [DAL(Call.Select)]
        string[] GetEnabledFeatures();
    }
}
