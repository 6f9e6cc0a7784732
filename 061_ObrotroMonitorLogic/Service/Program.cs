namespace Obrotro.Monitor.Service
{
    using System;
    using System.ServiceProcess;

    /// <summary>
    /// Starts the Monitor service: with no arguments as a Windows service (mono-service here), else the FMA
    /// command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            MonitorServiceRunner.RegisterServices();
            if (args.Length == 0)
            {
                ServiceBase.Run(new MonitorServiceRunner());
                return 0;
            }

            try
            {
                var handler = new MonitorCommandLineHandler();
                return handler.Initialize(args) ? handler.ProcessCommandLine() : 0;
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
