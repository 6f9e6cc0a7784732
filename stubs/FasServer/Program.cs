// The FAS stand-in's program (see FasServer.cs): serves the user given as its argument (default: this
// process's user) at the appSettings Address, prints one logon cookie of that user, and serves until its
// input ends.
using System;
using System.Configuration;

namespace FasServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new FasServer(ConfigurationManager.AppSettings["Address"], args.Length > 0 ? args[0] : Environment.UserName))
            {
                server.Start();
                Console.WriteLine(server.IssueCookie());
                Console.Out.Flush();
                while (Console.In.ReadLine() != null)
                {
                }
            }
        }
    }
}
