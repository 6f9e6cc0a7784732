/*
 * Command-line tool that either saves the system's current Start menu shortcuts to an XML file or
 * compares a saved capture with the current system. The first argument picks the mode, matched
 * case-insensitively, and the second is always a file path. The diff modes take an optional third
 * path for the result and print to the console when it is absent. Main returns 0 on success and -1
 * on bad usage or any exception.
 */
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.ShortcutDiscovery;

using System;

namespace Obrotro.Fenvavel.StartMenuScan
{
    class Program
    {
        const string _capture = "capture";
        const string _diffFileAgainstSystem = "diffFileAgainstSystem";
        const string _diffSystemAgainstFile = "diffSystemAgainstFile";

        static int Main(string[] args)
        {
            try
            {
                // Every mode needs a mode name and a path, so fewer than two arguments is a usage
                // error.
                if (args.Length < 2)
                {
                    ShowUsage();
                    return -1;
                }

                string outFile = args[1];

                if (string.Equals(args[0], _capture, StringComparison.OrdinalIgnoreCase))
                {
                    StartMenuData data = StartMenuData.GetStartMenuDataFromSystem();
                    data.SaveXML(outFile);
                    return 0;
                }

                // Null here makes DoDiff print the result instead of saving it.
                string diffOutFile = args.Length >= 3 ? args[2] : null;

                if (string.Equals(args[0], _diffFileAgainstSystem, StringComparison.OrdinalIgnoreCase))
                {
                    DoDiff(outFile, diffOutFile, false);
                    return 0;
                }

                if (string.Equals(args[0], _diffSystemAgainstFile, StringComparison.OrdinalIgnoreCase))
                {
                    DoDiff(outFile, diffOutFile, true);
                    return 0;
                }

                ShowUsage();
            }
            catch (Exception e)
            {
                // File and XML failures land here and fall through to the -1 result.
                Console.Write("Fatal error:\n{0}", e);
            }

            return -1;
        }

        private static void DoDiff(string inFile, string outFile, bool systemAgainstFile)
        {
            StartMenuData data = StartMenuData.LoadXML(inFile);

            StartMenuData newData = StartMenuData.GetStartMenuDataFromSystem();

            // Diff keeps the items of its second argument that are absent from its first. So true
            // lists shortcuts on the system but not in the file, and false lists those in the file
            // but gone from the system.
            var diff = systemAgainstFile ? StartMenuData.Diff(data,newData) : StartMenuData.Diff(newData,data);

            if (outFile != null)
            {
                diff.SaveXML(outFile);
            }
            else
            {
                Console.WriteLine(diff.ToXML());
            }
        }

        private static void ShowUsage()
        {
            string executableName = System.Environment.GetCommandLineArgs()[0];
            Console.WriteLine("Usage: {0} {1} <outfile>", executableName, _capture);
            Console.WriteLine("Usage: {0} {1} <inFile> [outfile]", executableName, _diffFileAgainstSystem);
            Console.WriteLine("Usage: {0} {1} <inFile> [outfile]", executableName, _diffSystemAgainstFile);
        }
    }
}
