namespace Obrotro.Tests.Part036
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Obrotro.Dmc.Vda.Command.Interface;
    using Obrotro.Dmc.Vda.Common;
    using Obrotro.Dmc.Vda.Plugin;
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Obrotro.Tests.Accessors;
    using Xunit;

    /// <summary>The Director plug-in, started by the plug-in host as the broker agent starts it, and called through 078's
    /// command queue. Its sessions are the ICA stack's (HKLM\Software\Obrotro\Ica\Session\CtxSessions); the per-session
    /// object runs in this process's session. The session it maps to session 0 is one more session-0 instance of 076's
    /// classes, which 050's test selects, hence that test's collection.</summary>
    [Collection("Registry")]
    public class DirectorVdaPluginTests
    {
        const string SessionsKey = @"Software\Obrotro\Ica\Session\CtxSessions";

        static PluginSynchronousMessageResponse Call(string command, object payload)
        {
            var list = new PluginSynchronousMessageList();
            list.MessageList.Add(new PluginSynchronousMessage(command, payload == null ? new byte[0] : SerializerUtil.SerializePayload((dynamic)payload)));
            return CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.Dmc.Vda.Plugin", list).ResponseList.Single();
        }

        static T Reply<T>(PluginSynchronousMessageResponse response)
        {
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Ok, response.Status);
            return SerializerUtil.DeserializePayload<T>(response.Message);
        }

        [Fact]
        public void AnswersSessionProcessAndMachineCommandsAndEchoesTheBroker()
        {
            Guid here = Guid.NewGuid(), other = Guid.NewGuid();
            string ping = Path.GetTempFileName();
            File.WriteAllText(ping, "hello");
            // One busy thread, whose share of all the processors is at most one processor's.
            Process busy = Process.Start("sh", "-c \"while :; do :; done\"");
            var sessions = new PolicyValues().Set(SessionsKey, here.ToString("B"), Process.GetCurrentProcess().SessionId.ToString())
                .Set(SessionsKey, other.ToString("B"), "7");

            try
            {
                var output = new StringWriter();
                FenvavelVdaPluginHost.Program.Run(new[] { typeof(DirectorVdaPlugin).Assembly.Location },
                    new StringReader("message Obrotro.Dmc.Vda.Plugin Ping " + ping + "\n"), output);
                Assert.Contains("to broker from Obrotro.Dmc.Vda.Plugin: REPLY_Ping ECHO: hello", output.ToString());

                Assert.Equal(7u, Reply<GetWindowsSessionIdReply>(Call("GetWindowsSessionId", new GetWindowsSessionIdPayload { BrokerSessionKey = other })).WindowsSessionId);

                // A process's memory and CPU figures come from the counters that the listing starts to refresh every 2 s.
                Collection<RunningProcess> processes = null;
                RunningProcess self = null, loop = null;
                for (int i = 0; i < 20 && (self == null || self.MemoryPrivateInKB == 0 || loop.CpuUsagePercent == 0); i++, Thread.Sleep(500))
                {
                    processes = Reply<Collection<RunningProcess>>(Call("GetRunningProcesses", new EnumerateTasksPayload { SessionId = here.ToString() }));
                    self = processes.Single(p => p.ProcessId == Process.GetCurrentProcess().Id);
                    loop = processes.Single(p => p.ProcessId == busy.Id);
                }

                Assert.Equal(Environment.UserName, self.UserName);
                Assert.InRange(self.MemoryPrivateInKB, 1, int.MaxValue);
                Assert.InRange(loop.CpuUsagePercent, 1, 100 / Environment.ProcessorCount);
                Assert.Equal("SYSTEM", processes.Single(p => p.ProcessId == 1).UserName);

                var metrics = Reply<MachineMetrics>(Call("GetMachineMetricValues", null));
                Assert.InRange(metrics.PercentageMemoryUsage, 1, 100);
                Assert.InRange(metrics.PercentageProcessorUsage, 0, 100);

                PluginSynchronousMessageResponse unknown = Call("Reboot", null);
                Assert.Equal(PluginSynchronousMessageSuccessStatus.InvalidCommand, unknown.Status);
                Assert.Equal("Invalid Command : Reboot", Encoding.ASCII.GetString(unknown.Message));
            }
            finally
            {
                busy.Kill();
                File.Delete(ping);
                sessions.Dispose();
            }
        }
    }
}
