/*
 * Starts or stops a Windows service by name and blocks until it reaches the requested state,
 * polling the service controller once a second and logging each status it sees. A call for a
 * service already in the target state returns without acting. Unsupported commands throw
 * ArgumentException, and a start that falls back to Stopped throws InvalidOperationException.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    using System;
    using System.Globalization;
    using System.ServiceProcess;
    using System.Threading;

    public static class ServiceFunctions
    {
        public static void ControlService(string serviceName, ServiceCommands command)
        {
            Logger.LogEntry();
            // The finally pairs every LogEntry with LogExit, including early returns and thrown
            // exceptions.
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The service name passed is {0}", serviceName));
                var sc = new ServiceController(serviceName);
                switch (command)
                {
                    case ServiceCommands.Stop:
                    {
                            if (sc.Status == ServiceControllerStatus.Stopped)
                            {
                                Logger.LogMessage("The service is already Stopped.");
                                return;
                            }

                            // We have to stop the service it's running already.
                            sc.Stop();
                            // There is no time limit here; StopPending and other states keep the
                            // loop going until Stopped is seen.
                            while (sc.Status != ServiceControllerStatus.Stopped)
                            {
                                Thread.Sleep(1000);
                                Logger.LogMessage("Slept for 1 second waiting for service to Stop");
                                // Refresh drops the cached status so the next Status read queries
                                // the service again; without it the loop would keep seeing a stale
                                // value.
                                sc.Refresh();
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Current SC status is {0}", sc.Status.ToString()));
                            }

                            break;
                        }

                    case ServiceCommands.Start:
                        {
                            // Only Running returns early; any other state, including Paused or a
                            // pending one, goes on to Start.
                            if (sc.Status == ServiceControllerStatus.Running)
                            {
                                Logger.LogMessage("The service is already Running.");
                                return;
                            }

                            // We have to start the service now..
                            sc.Start();
                            while (sc.Status != ServiceControllerStatus.Running)
                            {
                                Thread.Sleep(1000);
                                Logger.LogMessage("Slept for 1 second waiting for service to Start");
                                sc.Refresh();
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Current SC status is {0}", sc.Status.ToString()));
                                // Reaching Stopped during the wait means the start failed, so the
                                // loop throws instead of waiting forever.
                                if (sc.Status == ServiceControllerStatus.Stopped)
                                {
                                    Logger.LogError("The service stopped before reaching the Running state.");
                                    throw new InvalidOperationException("The service stopped before reaching the Running state.");
                                }
                            }

                            break;
                        }

                    // Any value other than Stop or Start, such as an undefined integer cast to the
                    // enum, is logged and rejected here.
                    default:
                        Logger.LogError("Invalid command passed to service. Only Start and Stop are supported");
                        throw new ArgumentException("Invalid command passed to service. Only Start and Stop are supported");
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }
}
