/*
 * Declares a two-value result code and a delegate shape for running PowerShell script text.
 */
namespace Obrotro.VirtApp.Vda.Common
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Management.Automation;
    using System.Net.NetworkInformation;
    using System.ServiceProcess;
    using System.Xml.XPath;

    public enum ResponseCode
    {
        None = 0,
        Error = 1,
    }

    /// <summary>
    /// Script output is returned as the result, while error messages are passed back separately
    /// through errorsEncountered.
    /// </summary>
    public delegate Collection<PSObject> RunScript(string script, out List<string> errorsEncountered);
}
