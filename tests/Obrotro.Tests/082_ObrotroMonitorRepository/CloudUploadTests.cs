namespace Obrotro.Tests.Part082
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json.Linq;
    using Obrotro.Monitor.Pipeline.Payloads;
    using Obrotro.Monitor.Repository;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.WorkspaceAnalytics.CasConfigClient;
    using Obrotro.WorkspaceAnalytics.CasEventHubClient;
    using Obrotro.WorkspaceAnalytics.CasInterfaces;
    using Xunit;

    /// <summary>
    /// The cloud upload: 082's event sender queues broker event data for the event hub, and the queue sends it
    /// through the cloud analytics stand-in to a listener on 127.0.0.1 (appSettings CasEventHubAddress).
    /// </summary>
    [Collection("EventLog")] // it creates a domain
    public class CloudUploadTests
    {
        [Fact]
        public void QueuedEvents_ArriveAtTheEventHub_AndARefusedSend_IsRetried()
        {
            var port = FreePort();
            string work = Path.Combine(Path.GetTempPath(), "cloud082-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string config = Path.Combine(work, "test.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"CasEventHubAddress\" value=\"http://127.0.0.1:" + port + "/events\" /></appSettings></configuration>");
            var bodies = new List<string>();
            var statuses = new Queue<int>(new[] { 200, 401 });
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/events/");
                listener.Start();
                var serving = new Thread(() =>
                {
                    while (statuses.Count > 0)
                    {
                        var context = listener.GetContext();
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        {
                            lock (bodies)
                            {
                                bodies.Add(reader.ReadToEnd());
                            }
                        }

                        context.Response.StatusCode = statuses.Dequeue();
                        context.Response.Close();
                    }
                }) { IsBackground = true };
                serving.Start();

                // The domain is left loaded, as the pipelines test's: under Mono its unload waits for ever on the thread pool
                // work of the queue that runs in it, or a later domain crashes.
                var domain = AppDomain.CreateDomain("cloud082", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
                try
                {
                    domain.DoCallBack(Send);
                    string trace = (string)domain.GetData("trace");

                    // What arrived holds the input events' values: the broker's idle times and the site of each event.
                    Assert.True(bodies.Count >= 1, trace);
                    Assert.Contains("SessionIdleTime", bodies[0]);
                    Assert.Contains("customer1", bodies[0]);
                    Assert.Contains("idle 120", bodies[0]);

                    // The second send is refused (401): EventSendException reaches the queue, which keeps the batch and
                    // resends it through a fresh event sender, whose cloud configuration is read from the database.
                    Assert.True(bodies.Count >= 2, trace);
                    Assert.Contains("idle 300", bodies[1]);
                    Assert.Contains("Failed to send events", trace);
                    Assert.Contains("Sending Failed Events again num events: 1", trace);
                }
                finally
                {
                    listener.Stop();
                }
            }

            Directory.Delete(work, true);
        }

        // In the domain that names the event hub's address: the payloads as the broker event upload builds them, queued
        // by the event sender over the stand-in's clients, with the trace caught.
        private static void Send()
        {
            DatabaseContext.ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=Monitor;User ID=monitor;Password=none;Connect Timeout=2";
            var trace = new StringWriter();
            var traceListener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(traceListener);
            var properties = new PayloadProperties { EventVersion = "1", EventProduct = "Monitor", EventHubBatchSize = 10 };
            var sender = new CasEventSender(new ConfigStoreClient(new CasEventPayloadConfiguration()),
                CasClientFactory.GetCasEventHubClient("customer1", "info1", properties, true, null), CasClientFactory.GetCasBlobClient("customer1", "info1", true, null));
            foreach (var idle in new[] { "idle 120", "idle 300" })
            {
                var brokerEvent = new BrokerSessionIdleTimePayload { EventTime = DateTime.UtcNow, IdleTimeInJson = idle };
                var payload = new SessionIdleTimePayload { SiteId = "site1", SiteName = "Site", EventTime = brokerEvent.EventTime.ToString("s"), IdleTimeJson = brokerEvent.IdleTimeInJson };
                sender.SendToEventHub(new Collection<IPayloadData<JObject>>
                {
                    new PayloadData<JObject>("customer1", "xd", MonitorEventPayloadType.SessionIdleTime.ToString(), JObject.FromObject(payload))
                });
                Thread.Sleep(6000);
            }

            Trace.Listeners.Remove(traceListener);
            Trace.Flush();
            AppDomain.CurrentDomain.SetData("trace", trace.ToString());
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
