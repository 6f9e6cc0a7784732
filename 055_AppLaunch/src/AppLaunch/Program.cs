/*
 * Launches a packaged app by the app user model id given as the only command-line argument,
 * through ApplicationActivationManager.ActivateApplication. It first looks up the seamless host
 * window and starts explorer if none runs in the launcher's session. The id is sent to that window
 * through Win32Helper.SendToSeamless twice: with pid 0 before activation, and with the returned
 * pid once activation succeeds.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace AppLaunch
{
    class Program
    {
        private const string LauncherApplicationName = "UWALauncher";
        private const int NumberOfExpectedArguments = 1;

        private const int MAX_RETRIES_COM_EXCEPTION = 5;
        private const int ErrorPkgNotFound = -2147024638;
        private const int ErrorAppMachineNotFound = -2018374635;
        private const int ErrorPkgNotInstalled = -2144927436;
        private const int ErrorDllNotFound = -2147023728;

        /*
        * @brief main function definition
        *
        * First parameter should always be the app user model id
        *
        */
        static void Main(string[] args)
        {
            // Exactly one argument is accepted; any other count is traced and the process exits
            // with code 0.
            if(args.Length != NumberOfExpectedArguments)
            {
                UWALauncher.CdfModules.UWATracer.Cdf.TraceMsg("Number of command line parameters should be {0} but got {1}", NumberOfExpectedArguments, args.Length);
                Environment.Exit(0);
                return;
            }

            string appId = args[0];

            // An app user model id joins the package family name and the application id with '!',
            // so an id without it is rejected.
            if (!appId.Contains("!"))
            {
                UWALauncher.CdfModules.UWATracer.Cdf.TraceErr("The app name is not valid, got: {0}", appId);
                Environment.Exit(0);
                return;
            }

            IntPtr hWnd = Win32Helper.FindWindow(Win32Helper.SEAMLESS_WINDOW, null);
            UWALauncher.CdfModules.UWATracer.Cdf.TraceMsg("Found the seamless Window, got: {0}", hWnd);

            Process[] processlist = Process.GetProcesses();
            // The launcher's own process is found by name prefix so that its session id can scope
            // the explorer search.
            Process launcherProc = processlist.FirstOrDefault(pp => pp.ProcessName.StartsWith(LauncherApplicationName));

            Process explorerProc = processlist.FirstOrDefault(pp => pp.ProcessName == "explorer" && pp.SessionId == launcherProc.SessionId);

            if (explorerProc is null)
            {
                // Explorer is started from the windir folder when none runs in that session, and
                // activation begins one second later.
                Process.Start(System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir"), "explorer.exe"));
                System.Threading.Thread.Sleep(1000);
            }

            bool start = true;

            // Counts failed attempts; the loop stops once this reaches five, so at most five
            // activations are tried.
            int numberOfRetriesCOMException = 0;
            uint pid = 0;

            do
            {
                try
                {
                    ApplicationActivationManager appActiveManager = new ApplicationActivationManager();

                    // This first message carries pid 0, because activation has not produced a pid
                    // yet.
                    Win32Helper.SendToSeamless(hWnd, 0, appId);
                    UWALauncher.CdfModules.UWATracer.Cdf.TraceMsg("Launching App {0}", appId);

                    appActiveManager.ActivateApplication(appId, null, ActivateOptions.None, out pid);

                    start = true;
                }
                catch (COMException e)
                {
                    UWALauncher.CdfModules.UWATracer.Cdf.TraceMsg("Caught exception {0} ", e.ToString());
                    start = false;
                    // These four codes are retried after a one-second pause; any other COM error
                    // sets the counter to the limit, so the loop ends after this attempt.
                    if (e.ErrorCode == ErrorPkgNotFound || e.ErrorCode == ErrorAppMachineNotFound || e.ErrorCode == ErrorPkgNotInstalled || e.ErrorCode == ErrorDllNotFound)
                    {
                        numberOfRetriesCOMException++;
                        UWALauncher.CdfModules.UWATracer.Cdf.TraceMsg("will retry again");
                        System.Threading.Thread.Sleep(1000);
                    }
                    else
                    {
                        numberOfRetriesCOMException = MAX_RETRIES_COM_EXCEPTION;
                    }
                }

                /* workaround for runtime/delegate activation
                * always send pid to seamless (wether newly launched
                * or existing instance for runtimeProcessMap lookup (i.e. pick up proper caption)
                */
                if (start)
                {
                    Win32Helper.SendToSeamless(hWnd, pid, appId);
                }

            } while (!start && numberOfRetriesCOMException < MAX_RETRIES_COM_EXCEPTION);
        }
    }
}
