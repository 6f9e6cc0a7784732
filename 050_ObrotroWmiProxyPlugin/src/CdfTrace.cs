/*
 * Declares the tracing module, under a fixed identifier, that WmiProxy.cdfTrace is built from.
 */
using Obrotro.Diagnostics;
using System.ComponentModel;
using Obrotro.Fenvavel.CommandQueueInterface;


namespace Obrotro.WmiProxyPlugin
{
    [TracingModule("WMIProxy", "C657FEF3-0C0E-4917-B8F6-374C9197D169")]
    [RunInstaller(true)]
    class CdfTrace : TraceModule
    {
    }
}
