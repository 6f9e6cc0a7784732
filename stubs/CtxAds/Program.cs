// Stand-in for CtxAds.exe, the personal vDisk layering tool (not in the tree) that the AppDisk plug-in (052) starts
// with "-s LayerCreationBegin -byBroker" and "-s LayerCreationEnd", and whose progress the plug-in reads back from
// HKLM\Software\Obrotro\VirtualDesktopAgent\AppDisksStatus (Status, PercentDone). The layering engine behind it is
// not here, so a step has nothing to do: it is reported as started (PercentDone 0) and then as done (PercentDone
// 100) with Status 0, the step's result code. Another switch prints the usage and returns 1.
using System;
using Microsoft.Win32;

namespace CtxAds
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "-s" || (args[1] != "LayerCreationBegin" && args[1] != "LayerCreationEnd"))
            {
                Console.Error.WriteLine("usage: CtxAds.exe -s LayerCreationBegin [-byBroker] | -s LayerCreationEnd");
                return 1;
            }

            using (RegistryKey status = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\VirtualDesktopAgent\AppDisksStatus"))
            {
                status.SetValue("Status", 0, RegistryValueKind.DWord);
                status.SetValue("PercentDone", 0, RegistryValueKind.DWord);
                status.Flush();
                status.SetValue("PercentDone", 100, RegistryValueKind.DWord);
                status.Flush();
            }

            return 0;
        }
    }
}
