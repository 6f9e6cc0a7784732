/*
 * Sends hits through GAInsights from a separate AppDomain whose config points at a local
 * HttpListener, then checks what arrived. Three posts are expected: a batch after 20 queued
 * events, a batch of the one event left over, and a single hit. SendHits runs inside that domain
 * and passes its return values back through domain data, because a DoCallBack delegate returns
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CommonLib;
using Xunit;

namespace Obrotro.Tests.Part071
{
    [Collection("Registry")] // it runs the collector in an AppDomain of its own
    public class GAInsightsTests
    {
        [Fact]
        public async Task QueuedAndSingleHits_ArePostedToTheConfiguredCollector()
        {
            // Port 0 lets the system pick a free port; the probe stops at once so the HttpListener
            // can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The address setting is read once per application domain, so the hits are sent from
            // a domain of their own whose config file points at the listener below.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "app.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"GAServer\" value=\"http://127.0.0.1:" + port + "\" /></appSettings></configuration>");

            var received = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Serves exactly three requests and records the path and body of each; GetContext
            // blocks until the next request arrives.
            var serve = Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        received.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    }
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });

            var domain = AppDomain.CreateDomain("ga", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // Runs synchronously in the new domain. "|OK" means SendPushedEvent returned no
                // error text and TrackEvent returned OK.
                domain.DoCallBack(SendHits);
                Assert.Equal("|OK", domain.GetData("result"));
            }
            finally
            {
                AppDomain.Unload(domain);
                listener.Close();
                Directory.Delete(dir, true);
            }
            // The server must finish all three requests within five seconds; if the delay finishes
            // first, Assert.Same fails.
            Assert.Same(serve, await Task.WhenAny(serve, Task.Delay(5000)));

            Assert.Equal(3, received.Count);
            Assert.StartsWith("/batch v=1&tid=UA-1-1&cid=", received[0]);
            // Counting newlines, 20 in the first batch and 1 in the second match the 20 and 1
            // events of the two posts.
            Assert.Equal(20, received[0].Split('\n').Length - 1);
            Assert.Contains("&an=App&av=1.0&t=event&ec=Cat&ea=Act&el=Lbl&ev=5&ul=", received[0]);
            Assert.StartsWith("/batch ", received[1]);
            Assert.Equal(1, received[1].Split('\n').Length - 1);
            Assert.StartsWith("/collect v=1&tid=UA-1-1&cid=", received[2]);
            Assert.DoesNotContain("\n", received[2]);
        }

        private static void SendHits()
        {
            // The id is passed padded with spaces and must reach the wire trimmed, as tid=UA-1-1.
            var ga = GAInsights.GetGAInsights(" UA-1-1 ", "App", "1.0");
            var hit = ga.GetEventDictionary("Cat", "Act", "Lbl", "5");
            // The 20th push posts the queued batch; the 21st waits for SendPushedEvent.
            for (int i = 0; i < 21; i++)
            {
                ga.PushEvent(hit);
            }
            string error = ga.SendPushedEvent();
            AppDomain.CurrentDomain.SetData("result", error + "|" + ga.TrackEvent(hit));
        }
    }
}
