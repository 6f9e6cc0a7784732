/*
 * Example jobs that exercise the WebSocket library against 127.0.0.1. Each job builds its servers
 * and clients, starts the servers at an http prefix and connects the clients to the matching ws
 * address on the job's own port. It collects one line per observed result and disposes everything
 * in a finally block, even when a step throws. Events raised on library threads reach the job
 * through a BlockingCollection or a TaskCompletionSource. Take and WaitAsync cap every wait at a
 * minute, so a missing event ends in a TimeoutException instead of a hang.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Datagram;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Example
{
    /// <summary>The library's jobs, each on its own port of 127.0.0.1; each returns what its calls returned.</summary>
    public static class Jobs
    {
        /// <summary>
        /// An RpcServer hosts the greeter; an RpcClient calls it through its proxy (a reply, then a one-way note),
        /// and calls again after the server stopped, once the client has taken in the server's close.
        /// </summary>
        public static async Task<IList<string>> RpcAsync(int port)
        {
            var lines = new List<string>();
            // Shared with every server-side Greeter the factory builds; the note check below reads
            // from it.
            var notes = new Notes();
            // The service factory ignores the connection it is given and builds each Greeter with
            // the same name and Notes.
            var server = new RpcServer(new RpcOptions().AddServices(new RpcService<IGreeter, Greeter>(connection => new Greeter("server", notes))));
            var client = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<IGreeter>()));
            // Continuations run asynchronously, so the awaiting job does not resume inside the
            // client's event handler. TrySetResult keeps a second disconnect from throwing.
            var disconnected = new TaskCompletionSource<DisconnectedReason>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ClientDisconnectedAsync += e =>
            {
                disconnected.TrySetResult(e.Reason);
                return Task.CompletedTask;
            };
            try
            {
                await server.StartServerAsync(Prefix(port, "rpc")).ConfigureAwait(false);
                var connection = await client.ConnectAsync(Uri(port, "rpc")).ConfigureAwait(false);
                var greeter = connection.GetProxy<IGreeter>();
                // The proxy call is synchronous and returns the server's reply.
                lines.Add("Greet: " + greeter.Greet("client"));
                greeter.Note("one-way note");
                lines.Add("Note received by the server: " + notes.Next());

                await server.StopAsync().ConfigureAwait(false);
                // StopAsync returns once the client answered the close; the client tears its connection down after.
                lines.Add("Client disconnected: " + await WaitAsync(disconnected.Task).ConfigureAwait(false));
                // The exception's type is recorded instead of rethrown, so the job reports
                // whatever the proxy raises once the connection is gone.
                try
                {
                    lines.Add("Greet after stop: " + greeter.Greet("client"));
                }
                catch (Exception exception)
                {
                    lines.Add("Greet after stop raised " + exception.GetType().FullName);
                }
            }
            finally
            {
                // The client is disposed first, then the server; both run even when a step above
                // threw.
                client.Dispose();
                server.Dispose();
            }

            return lines;
        }

        /// <summary>A DatagramClient sends two texts to a DatagramServer, which answers each one.</summary>
        public static async Task<IList<string>> DatagramsAsync(int port)
        {
            var lines = new List<string>();
            // The two collections carry texts from the event handlers, which the library raises,
            // to the job, where Take waits on them.
            var serverReceived = new BlockingCollection<string>();
            var clientReceived = new BlockingCollection<string>();
            var server = new DatagramServer();
            server.DatagramReceived += (sender, e) =>
            {
                string text = e.GetText();
                serverReceived.Add(text);
                // The echo goes back through the connection that delivered the datagram.
                e.Connection.Send("echo of " + text);
            };
            var client = new DatagramClient();
            client.DatagramReceived += (sender, e) => clientReceived.Add(e.GetText());
            try
            {
                await server.StartServerAsync(Prefix(port, "datagram")).ConfigureAwait(false);
                var connection = await client.ConnectAsync(Uri(port, "datagram")).ConfigureAwait(false);
                // Each round waits for both the server's copy and the client's echo before sending
                // the next text. Every line therefore pairs one text with its own echo, e.g.
                // "Server received: first, client received: echo of first".
                foreach (var text in new[] { "first", "second" })
                {
                    connection.Send(text);
                    lines.Add("Server received: " + Take(serverReceived) + ", client received: " + Take(clientReceived));
                }
            }
            finally
            {
                client.Dispose();
                server.Dispose();
            }

            return lines;
        }

        /// <summary>
        /// A hub and two hub clients, "alpha" and "beta", which hosts the greeter. Alpha reaches beta's greeter
        /// through the hub (each side takes its channel with GetChannelByHostId), then the hub refreshes its
        /// clients' servers list.
        /// </summary>
        public static async Task<IList<string>> HubAsync(int port)
        {
            var lines = new List<string>();
            // The port in every instance name keeps these names apart from those of other jobs and
            // ports.
            var hub = RpcHubServer.GetServerInstance("example-hub-" + port);
            var alpha = RpcHubClient.GetClientInstance("example-alpha-" + port);
            var beta = RpcHubClient.GetClientInstance("example-beta-" + port);
            var hubUri = Uri(port, "hub");
            var serversList = new TaskCompletionSource<IReadOnlyDictionary<string, Uri>>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Relay is built with the hub itself, and the IGreeter proxy lets the hub side
                // call greeters that clients host.
                hub.AddServices(new RpcService<IRelay, Relay>(connection => new Relay(hub)));
                hub.AddProxies(new RpcProxy<IGreeter>());
                long revision = 1;
                hub.QueryServersListAsync += e =>
                {
                    e.NewRevisionNumber = revision;
                    e.ServersList = new Dictionary<string, Uri> { ["hub"] = new Uri(hubUri, "?revision=" + revision) };
                    return Task.CompletedTask;
                };
                await hub.StartServerAsync("hub", new RpcHubServerOptions { Url = Prefix(port, "hub") }).ConfigureAwait(false);

                // Beta hosts the greeter, with a Notes of its own.
                beta.AddServices(new RpcService<IGreeter, Greeter>(connection => new Greeter("beta", new Notes())));
                await beta.StartClientAsync("beta", () => Task.FromResult<IEnumerable<Uri>>(new[] { hubUri }), new RpcHubClientOptions()).ConfigureAwait(false);
                alpha.AddProxies(new RpcProxy<IRelay>());
                // Only a list of revision 2 completes the task; any other revision number is
                // ignored.
                alpha.ServersListReceivedAsync += e =>
                {
                    if (e.NewRevisionNumber == 2)
                    {
                        serversList.TrySetResult(e.ServersList);
                    }

                    return Task.CompletedTask;
                };
                await alpha.StartClientAsync("alpha", () => Task.FromResult<IEnumerable<Uri>>(new[] { hubUri }), new RpcHubClientOptions()).ConfigureAwait(false);

                // Host ids are sorted so the line reads the same on every run.
                lines.Add("Hub connections: " + string.Join(", ", hub.Connections.Values.Select(c => c.HostId).OrderBy(h => h)));
                // GreetAt is synchronous, so Task.Run lets WaitAsync bound it; a timeout ends only
                // the wait, not the call. The channel is the one to host id "hub".
                lines.Add("Alpha reaches beta: " + await WaitAsync(Task.Run(() => alpha.GetChannelByHostId<IRelay>("hub").GreetAt("beta", "alpha"))).ConfigureAwait(false));

                // Set before the refresh so the query handler answers with revision 2.
                revision = 2;
                var revisions = await hub.RefreshServersListAsync(revision).ConfigureAwait(false);
                // Joins the distinct revision values from the answers, so several clients holding
                // the same revision print it once.
                lines.Add("Refresh to revision 2 answered by " + revisions.Count + " client(s), which held revision " + string.Join(", ", revisions.Values.Distinct()));
                // Waits for alpha's handler to see the revision-2 list.
                var received = await WaitAsync(serversList.Task).ConfigureAwait(false);
                lines.Add("Alpha's servers list of revision 2: " + string.Join(", ", received.Select(item => item.Key + "=" + item.Value)));
            }
            finally
            {
                alpha.Dispose();
                beta.Dispose();
                hub.Dispose();
            }

            return lines;
        }

        /// <summary>
        /// Two hubs, "east" and "west", joined by their inter-gateways (west's start returns with its gateway's link to
        /// east's joined). "beta", a gateway client of west, hosts the greeter; west's gateway tells east's about it,
        /// and east reaches it by its host id through that link.
        /// "alpha", a client of east, calls the greeter there through east (as in the hub job).
        /// </summary>
        public static async Task<IList<string>> InterGatewayAsync(int port)
        {
            var lines = new List<string>();
            string suffix = "-" + port;
            var east = RpcHubServer.GetServerInstance("example-east" + suffix);
            var west = RpcHubServer.GetServerInstance("example-west" + suffix);
            var eastGateway = RpcHubInterGateway.GetInterGatewayInstance("example-east-gateway" + suffix);
            var westGateway = RpcHubInterGateway.GetInterGatewayInstance("example-west-gateway" + suffix);
            var alpha = RpcHubClient.GetClientInstance("example-gw-alpha" + suffix);
            var beta = RpcHubClient.GetClientInstance("example-gw-beta" + suffix);
            // Each inter-gateway goes by its hub's host id.
            var gateways = new[]
            {
                new RpcHubUriInfo { HostId = "east", Uri = Uri(port, "east-gateway") },
                new RpcHubUriInfo { HostId = "west", Uri = Uri(port, "west-gateway") },
            };
            // Both hubs get the same list, whatever the argument e holds.
            RpcHubGetUrisToConnectTo getGateways = e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(gateways);
            // Completed by the handler below once east lists beta.
            var betaSeen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                east.AddServices(new RpcService<IRelay, Relay>(connection => new Relay(east)));
                east.AddProxies(new RpcProxy<IGreeter>());
                // Raised on each change of virtual connections; the handler checks for beta by
                // host id.
                east.VirtualConnectionsAdded += (sender, e) =>
                {
                    if (east.Connections.ContainsKey("beta"))
                    {
                        betaSeen.TrySetResult(true);
                    }
                };
                // East starts first, so its gateway is listening when west's start joins it.
                await east.StartServerAsync("east", new RpcHubServerOptions { Url = Prefix(port, "east") }, eastGateway, getGateways,
                    new RpcHubInterGatewayOptions { Url = Prefix(port, "east-gateway") }).ConfigureAwait(false);
                await west.StartServerAsync("west", new RpcHubServerOptions { Url = Prefix(port, "west") }, westGateway, getGateways,
                    new RpcHubInterGatewayOptions { Url = Prefix(port, "west-gateway") }).ConfigureAwait(false);
                // Lists the host ids that west's gateway is connected to.
                lines.Add("West's gateway joined to: " + string.Join(", ", westGateway.Connections.Keys));

                beta.AddServices(new RpcService<IGreeter, Greeter>(connection => new Greeter("beta", new Notes())));
                // Beta's only address is west's, with no host id set.
                await beta.StartGatewayClientAsync("beta", e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(new[] { new RpcHubUriInfo { Uri = Uri(port, "west") } }), new RpcHubClientOptions()).ConfigureAwait(false);
                alpha.AddProxies(new RpcProxy<IRelay>());
                await alpha.StartClientAsync("alpha", () => Task.FromResult<IEnumerable<Uri>>(new[] { Uri(port, "east") }), new RpcHubClientOptions()).ConfigureAwait(false);

                // When beta is already listed, the wait is skipped. Otherwise the handler above
                // ends the wait, or after a minute a TimeoutException ends the job.
                if (!east.Connections.ContainsKey("beta"))
                {
                    await WaitAsync(betaSeen.Task).ConfigureAwait(false);
                }

                // Connections that east reaches through its gateway are marked, and the list is
                // sorted.
                lines.Add("East's connections: " + string.Join(", ", east.Connections.Values.Select(c => c.HostId + (c.IsVirtual ? " (through the gateway)" : string.Empty)).OrderBy(h => h)));
                lines.Add("Alpha reaches beta: " + await WaitAsync(Task.Run(() => alpha.GetChannelByHostId<IRelay>("east").GreetAt("beta", "alpha"))).ConfigureAwait(false));
            }
            finally
            {
                alpha.Dispose();
                beta.Dispose();
                east.Dispose();
                west.Dispose();
            }

            return lines;
        }

        /// <summary>
        /// An RpcServer hosts a file streamer on a folder; a client's file streamer lists the folder's files (its
        /// top level only) and receives them into another folder, which then holds the same bytes.
        /// </summary>
        public static async Task<IList<string>> FileTransferAsync(int port, string sourceFolder, string targetFolder)
        {
            var lines = new List<string>();
            var serverStreamer = new RpcFileStreamer();
            var clientStreamer = new RpcFileStreamer();
            // Both sides add RpcFileStreamer's known types to encoder and decoder, so the types
            // its calls carry can be written and read in either direction.
            var server = new RpcServer(new RpcOptions().AddServices(serverStreamer.Inbound)
                .AddEncoderKnownTypes(RpcFileStreamer.AdditionalKnownTypes).AddDecoderKnownTypes(RpcFileStreamer.AdditionalKnownTypes));
            var client = new RpcClient(new RpcOptions().AddProxies(clientStreamer.Outbound)
                .AddEncoderKnownTypes(RpcFileStreamer.AdditionalKnownTypes).AddDecoderKnownTypes(RpcFileStreamer.AdditionalKnownTypes));
            try
            {
                await server.StartServerAsync(Prefix(port, "files")).ConfigureAwait(false);
                var connection = await client.ConnectAsync(Uri(port, "files")).ConfigureAwait(false);
                // Maps each file name to a value whose Length is printed as its size in bytes.
                var sources = await clientStreamer.GetSourcesAsync(connection, sourceFolder).ConfigureAwait(false);
                lines.Add("Sources: " + string.Join(", ", sources.OrderBy(s => s.Key).Select(s => s.Key + " (" + s.Value.Length + " bytes)")));
                // The source folder and the listed sources go with the request, and the files are
                // written into targetFolder.
                await clientStreamer.ReceiveAsync(connection, sourceFolder, sources, targetFolder).ConfigureAwait(false);
                foreach (var name in sources.Keys.OrderBy(k => k))
                {
                    // Reads both copies whole into memory; each name is resolved against both
                    // folders.
                    bool same = File.ReadAllBytes(Path.Combine(sourceFolder, name)).SequenceEqual(File.ReadAllBytes(Path.Combine(targetFolder, name)));
                    lines.Add("Received " + name + ": " + (same ? "same bytes" : "DIFFERENT bytes"));
                }
            }
            finally
            {
                client.Dispose();
                server.Dispose();
            }

            return lines;
        }

        /// <summary>
        /// A hub client whose hub stops retries with its backoff, and reconnects once a hub starts again on the
        /// same address.
        /// </summary>
        public static async Task<IList<string>> ReconnectAsync(int port)
        {
            var lines = new List<string>();
            string hubName = "example-reconnect-hub-" + port;
            var hub = RpcHubServer.GetServerInstance(hubName);
            var client = RpcHubClient.GetClientInstance("example-reconnect-client-" + port);
            var options = new RpcHubClientOptions();
            // Times of failed connection attempts and of connections, recorded by the handlers on
            // library threads.
            var failures = new BlockingCollection<DateTime>();
            var connected = new BlockingCollection<DateTime>();
            client.ClientConnectedAsync += e =>
            {
                connected.Add(DateTime.UtcNow);
                return Task.CompletedTask;
            };
            client.ClientDisconnectedAsync += e =>
            {
                // The reconnect runs start a second after the hub went away.
                e.ScheduleReconnectIn = TimeSpan.FromSeconds(1);
                return Task.CompletedTask;
            };
            client.ClientConnectingFailedAsync += e =>
            {
                failures.Add(DateTime.UtcNow);
                return Task.CompletedTask;
            };
            try
            {
                await hub.StartServerAsync("hub", new RpcHubServerOptions { Url = Prefix(port, "hub") }).ConfigureAwait(false);
                await client.StartClientAsync("client", () => Task.FromResult<IEnumerable<Uri>>(new[] { Uri(port, "hub") }), options).ConfigureAwait(false);
                lines.Add("Connected to: " + string.Join(", ", client.Connections.Keys));
                // Consumes the first connection's time, so the later Take gets the reconnect's.
                Take(connected);

                // Stopping the hub means disposing it; the offsets below count from the moment
                // Dispose returned.
                hub.Dispose();
                var stopped = DateTime.UtcNow;
                // Waits for three failed attempts in a row and prints when each ran, with one
                // decimal, e.g. 1.0.
                var attempts = new List<DateTime> { Take(failures), Take(failures), Take(failures) };
                lines.Add("Failed attempts after the hub stopped, at seconds: " + string.Join(", ", attempts.Select(a => (a - stopped).TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))));

                // A fresh instance under the same name starts on the same prefix, and the finally
                // block then disposes this one.
                hub = RpcHubServer.GetServerInstance(hubName);
                await hub.StartServerAsync("hub", new RpcHubServerOptions { Url = Prefix(port, "hub") }).ConfigureAwait(false);
                // The next connected time after the first one is the reconnect.
                var reconnected = Take(connected);
                lines.Add("Reconnected to: " + string.Join(", ", client.Connections.Keys) + ", " + (reconnected - stopped).TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s after the hub stopped");
            }
            finally
            {
                client.Dispose();
                hub.Dispose();
            }

            return lines;
        }

        /// <summary>
        /// Removes one item, waiting up to 60 seconds, and throws TimeoutException when none
        /// arrives, so a lost event cannot block a job forever.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            if (!items.TryTake(out item, TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("Nothing came within a minute.");
            }

            return item;
        }

        /// <summary>
        /// Bounds a wait to 60 seconds; the task itself keeps running after a timeout. When the
        /// task finishes in time, awaiting it again returns its result or rethrows its exception.
        /// </summary>
        private static async Task<T> WaitAsync<T>(Task<T> task)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60))).ConfigureAwait(false) != task)
            {
                throw new TimeoutException("Nothing came within a minute.");
            }

            return await task.ConfigureAwait(false);
        }

        internal static string Prefix(int port, string path) => "http://127.0.0.1:" + port + "/" + path + "/";

        internal static Uri Uri(int port, string path) => new Uri("ws://127.0.0.1:" + port + "/" + path + "/");
    }
}
