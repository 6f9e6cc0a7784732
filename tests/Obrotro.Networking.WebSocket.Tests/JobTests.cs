using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Example;
using Obrotro.Networking.WebSocket.Rpc;
using Xunit;

namespace Obrotro.Networking.WebSocket.Tests
{
    /// <summary>Each job of the library, each on its own port of 127.0.0.1.</summary>
    public class JobTests
    {
        [Fact]
        public async Task RpcCallsBothOperationsAndFailsAfterTheServerStopped()
        {
            var lines = await Jobs.RpcAsync(50911);

            // Assert.Equal on the two sequences fails on any missing, extra or reordered line. The
            // last line shows the client's proxy raising ObjectDisposedException once the server
            // has stopped.
            Assert.Equal(new[]
            {
                "Greet: Hello client from server",
                "Note received by the server: one-way note",
                "Client disconnected: RemoteClose",
                "Greet after stop raised System.ObjectDisposedException",
            }, lines);
        }

        [Fact]
        public async Task DatagramsGoBothWays()
        {
            var lines = await Jobs.DatagramsAsync(50912);

            Assert.Equal(new[]
            {
                "Server received: first, client received: echo of first",
                "Server received: second, client received: echo of second",
            }, lines);
        }

        [Fact]
        public async Task HubReachesAClientByHostIdAndRefreshesTheServersList()
        {
            var lines = await Jobs.HubAsync(50913);

            Assert.Equal(new[]
            {
                "Hub connections: alpha, beta",
                "Alpha reaches beta: Hello alpha from beta",
                "Refresh to revision 2 answered by 2 client(s), which held revision 1",
                "Alpha's servers list of revision 2: hub=ws://127.0.0.1:50913/hub/?revision=2",
            }, lines);
        }

        [Fact]
        public async Task InterGatewayReachesAClientOfTheOtherHub()
        {
            var lines = await Jobs.InterGatewayAsync(50914);

            // West's start returns with its gateway's link to east's joined, so beta, which connects after it, is
            // announced to east once (a repeated announcement of beta's first connection dropped it at east).
            Assert.Equal(new[]
            {
                "West's gateway joined to: east",
                "East's connections: alpha, beta (through the gateway)",
                "Alpha reaches beta: Hello alpha from beta",
            }, lines);
        }

        [Fact]
        public async Task FileTransferCopiesTheListedFilesByteForByte()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // under the temporary path.
            string root = Path.Combine(Path.GetTempPath(), "009-files-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            // Seed 9 makes large.bin the same 100000 bytes on every run, so a failure can be
            // repeated.
            var random = new Random(9);
            var large = new byte[100000];
            random.NextBytes(large);
            File.WriteAllBytes(Path.Combine(source, "large.bin"), large);
            File.WriteAllText(Path.Combine(source, "small.txt"), "small");
            // The file in "sub" is left out of the expected Sources line and target listing, so
            // only top-level files are sent.
            File.WriteAllText(Path.Combine(source, "sub", "left-out.txt"), "below the top level");
            try
            {
                var lines = await Jobs.FileTransferAsync(50915, source, Path.Combine(root, "target"));

                Assert.Equal(new[]
                {
                    "Sources: large.bin (100000 bytes), small.txt (5 bytes)",
                    "Received large.bin: same bytes",
                    "Received small.txt: same bytes",
                }, lines);
                // Directory.GetFiles returns names in no set order, so they are sorted before
                // comparing.
                Assert.Equal(new[] { "large.bin", "small.txt" }, Directory.GetFiles(Path.Combine(root, "target")).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                // The recursive delete removes source and target even when an assertion fails.
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public async Task HubClientReconnectsWithItsBackoff()
        {
            var lines = await Jobs.ReconnectAsync(50916);

            Assert.Equal("Connected to: hub", lines[0]);
            // Three failed tries a second or more apart (the Fibonacci backoff from one second), then the reconnect.
            var seconds = lines[1].Substring(lines[1].IndexOf(':') + 1).Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(3, seconds.Length);
            // 0.9 rather than 1.0 leaves a tenth of a second of slack for timer error.
            Assert.True(seconds[1] - seconds[0] >= 0.9 && seconds[2] - seconds[1] >= 0.9, lines[1]);
            Assert.StartsWith("Reconnected to: hub, ", lines[2]);
        }

        [Fact]
        public async Task AnOutstandingCallNamesItsConnection()
        {
            // The gate starts closed, so Waiter.Wait blocks on the server and the call stays
            // outstanding until the test opens it.
            var gate = new ManualResetEventSlim();
            var server = new RpcServer(new RpcOptions().AddServices(new RpcService<IWaiter, Waiter>(c => new Waiter(gate))));
            var client = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<IWaiter>()));
            try
            {
                await server.StartServerAsync("http://127.0.0.1:50917/calls/");
                var connection = await client.ConnectAsync(new Uri("ws://127.0.0.1:50917/calls/"));
                // The proxy call blocks until the answer arrives, so it runs on a pool thread
                // while the test polls.
                var call = Task.Run(() => connection.GetProxy<IWaiter>().Wait());
                OutstandingCall outstanding = null;
                // At most 600 polls 100 ms apart, about 60 seconds, before the assertion reports
                // no outstanding call.
                for (int i = 0; i < 600 && outstanding == null; i++)
                {
                    outstanding = connection.EnumerateCalls().FirstOrDefault();
                    if (outstanding == null) { await Task.Delay(100); }
                }

                Assert.NotNull(outstanding);
                Assert.Same(connection, outstanding.Connection);
                gate.Set();
                Assert.Equal("done", await call);
            }
            finally
            {
                // Opening the gate again is harmless and keeps a failed test from leaving the
                // server's Wait blocked for up to 60 seconds during Dispose.
                gate.Set();
                client.Dispose();
                server.Dispose();
            }
        }

        [Fact]
        public async Task ClientsAcceptedAtTheSameTimeEachKeepTheSubProtocolTheyAgreed()
        {
            // The plain client's accept waits until the client with bytes has connected, so the two accepts overlap.
            var plainAccepting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var bytesConnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var server = new RpcServer(new RpcOptions().AddServices(new RpcService<IGreeter, Greeter>(c => new Greeter("server", new Notes()))));
            server.ServerAcceptConnectionAsync += async e =>
            {
                // Only a request whose offered sub-protocols lack "RpcPlusBytes" is held, which
                // here is the client built with BytesEnabled false.
                if (!e.Context.Request.Headers["Sec-WebSocket-Protocol"].Contains("RpcPlusBytes"))
                {
                    plainAccepting.TrySetResult(true);
                    await bytesConnected.Task;
                }
            };
            var plain = new RpcClient(new RpcOptions { BytesEnabled = false }.AddProxies(new RpcProxy<IGreeter>()));
            var bytes = new RpcClient(new RpcOptions().AddProxies(new RpcProxy<IGreeter>()));
            try
            {
                await server.StartServerAsync(2, "http://127.0.0.1:50918/modes/");
                var plainConnecting = plain.ConnectAsync(new Uri("ws://127.0.0.1:50918/modes/"));
                await plainAccepting.Task;
                var bytesConnection = await bytes.ConnectAsync(new Uri("ws://127.0.0.1:50918/modes/"));
                // This releases the plain client's held accept. Both accepts have then been in
                // progress at once.
                bytesConnected.TrySetResult(true);
                var plainConnection = await plainConnecting;

                var greets = Task.Run(() => new[]
                {
                    plainConnection.GetProxy<IGreeter>().Greet("plain"),
                    bytesConnection.GetProxy<IGreeter>().Greet("bytes"),
                });
                // If the greets hang, the 30-second delay wins and Assert.Same fails instead of
                // blocking the test run.
                Assert.Same(greets, await Task.WhenAny(greets, Task.Delay(TimeSpan.FromSeconds(30))));
                Assert.Equal(new[] { "Hello plain from server", "Hello bytes from server" }, await greets);
            }
            finally
            {
                // Frees the held accept handler if the test failed before the bytes client
                // connected.
                bytesConnected.TrySetResult(true);
                plain.Dispose();
                bytes.Dispose();
                server.Dispose();
            }
        }
    }

    [ServiceContract]
    public interface IWaiter
    {
        [OperationContract]
        string Wait();
    }

    /// <summary>Answers once its gate is opened.</summary>
    public class Waiter : IWaiter
    {
        private readonly ManualResetEventSlim m_gate;

        public Waiter(ManualResetEventSlim gate)
        {
            m_gate = gate;
        }

        public string Wait()
        {
            // The wait ends after 60000 ms even if the gate stays shut, and "done" is returned
            // either way.
            m_gate.Wait(60000);
            return "done";
        }
    }
}
