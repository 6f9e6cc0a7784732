using System;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Arguments given by the port-forwarding service: its process id and the handle of the write
    /// end of the anonymous pipe that takes the listening port.
    /// </summary>
    public class CommandLineConfig
    {
        public int PortForwardingServicePid { get; private set; }
        public string AnonymousPipeWriteHandle { get; private set; }
        bool m_isValid;

        public CommandLineConfig(string[] args)
        {
            int pid;
            if (args.Length == 2 && Int32.TryParse(args[0], out pid) && pid > 0 && !String.IsNullOrWhiteSpace(args[1]))
            {
                PortForwardingServicePid = pid;
                AnonymousPipeWriteHandle = args[1];
                m_isValid = true;
            }
        }

        public bool isValid()
        {
            return m_isValid;
        }

        public void outputHelp()
        {
            Console.WriteLine("Usage: HdxWebProxy <portForwardingServicePid> <anonymousPipeWriteHandle>");
            Console.WriteLine("  Listens on a free local port, writes that port to the pipe and proxies browser connections.");
        }
    }
}
