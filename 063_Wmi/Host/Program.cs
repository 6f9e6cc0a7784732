// Host of the UPM admin WMI provider. On Windows a long-lived process (the UPM service or the console's
// back-end) constructs AdminProvider, which registers the Task class with WMI, and keeps it serving; a console
// then starts resets through it and follows the tasks through WMI. This program does both: it holds an
// AdminProvider until its input ends, and takes one command a line:
//   reset-upm SID[,backupRoot]      AdminProvider.ResetUpmProfile
//   reset-roaming SID[,backupRoot]  AdminProvider.ResetRoamingProfile
//   query WQL                       a WMI query in root\obrotro\profiles, e.g. "query select * from Task"
//   cancel TaskId                   the WMI method Task.Cancel on that instance
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace Obrotro.UPM.Wmi.Host
{
    public static class Program
    {
        const string Namespace = @"root\obrotro\profiles";

        public static int Main(string[] args)
        {
            return Run(Console.In, Console.Out);
        }

        public static int Run(TextReader input, TextWriter output)
        {
            using (var provider = new AdminProvider())
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    var words = line.Trim().Split(new[] { ' ' }, 2);
                    var argument = words.Length > 1 ? words[1].Trim() : "";
                    try
                    {
                        switch (words[0])
                        {
                            case "reset-upm":
                                provider.ResetUpmProfile(argument);
                                break;
                            case "reset-roaming":
                                provider.ResetRoamingProfile(argument);
                                break;
                            case "query":
                                foreach (ManagementBaseObject instance in new ManagementObjectSearcher(Namespace, argument).Get())
                                    output.WriteLine(string.Join(" ", instance.Properties.Select(p => p.Name + "=" + p.Value)));
                                break;
                            case "cancel":
                                new ManagementObject(Namespace + ":Task.TaskId=" + argument).InvokeMethod("Cancel", null, null);
                                break;
                            case "":
                                break;
                            default:
                                output.WriteLine("commands: reset-upm SID[,backupRoot] | reset-roaming SID[,backupRoot] | query WQL | cancel TaskId");
                                break;
                        }
                    }
                    catch (ManagementException e)
                    {
                        output.WriteLine(e.Message);
                    }
                }
            }
            return 0;
        }
    }
}
