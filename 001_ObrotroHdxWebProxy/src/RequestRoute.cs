using System;
using System.Net;
using System.Net.Sockets;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Where one browser request goes: the next host (the SOCKS5 proxy, or none for a direct
    /// route) and the final host and port that the browser asked for.
    /// </summary>
    public class RequestRoute
    {
        public readonly string nextHostName;
        public readonly int nextHostPort;
        public readonly string finalHostName;
        public readonly int finalHostPort;

        public RequestRoute(string nextHostName, int nextHostPort, string finalHostName, int finalHostPort)
        {
            this.nextHostName = nextHostName;
            this.nextHostPort = nextHostPort;
            this.finalHostName = finalHostName;
            this.finalHostPort = finalHostPort;
        }

        public string NextHost
        {
            get { return nextHostName == null ? null : nextHostName + ":" + nextHostPort; }
        }

        public bool isFinalHostIPv4()
        {
            IPAddress address;
            return IPAddress.TryParse(finalHostName, out address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        public byte[] getFinalHostIPv4Bytes()
        {
            return IPAddress.Parse(finalHostName).GetAddressBytes();
        }
    }
}
