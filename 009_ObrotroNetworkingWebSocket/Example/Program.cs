/*
 * Picks example jobs by name from a case-insensitive table, each job bound to its own port. It
 * runs them one after another and prints each job's lines indented under its bracketed name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Example
{
    /// <summary>Runs the jobs named on the command line (all when none is), and prints what each returned.</summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var jobs = new Dictionary<string, Func<Task<IList<string>>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["rpc"] = () => Jobs.RpcAsync(50901),
                ["datagrams"] = () => Jobs.DatagramsAsync(50902),
                ["hub"] = () => Jobs.HubAsync(50903),
                ["intergateway"] = () => Jobs.InterGatewayAsync(50904),
                ["files"] = () => Jobs.FileTransferAsync(50905, "Example/files", "received"),
                ["reconnect"] = () => Jobs.ReconnectAsync(50906),
            };

            // Names are used as given: an unknown one throws KeyNotFoundException and ends the
            // run, and a repeated one runs twice.
            foreach (var name in args.Length == 0 ? jobs.Keys : (IEnumerable<string>)args)
            {
                Console.WriteLine("[" + name + "]");
                foreach (var line in await jobs[name]())
                {
                    Console.WriteLine("  " + line);
                }
            }

            return 0;
        }
    }
}
