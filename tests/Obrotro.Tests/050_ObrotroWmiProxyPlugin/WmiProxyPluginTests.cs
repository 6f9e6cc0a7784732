using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.UPM.Wmi;
using Obrotro.WmiProxyPlugin;
using UpmCom;
using Xunit;

namespace Obrotro.Tests.Part050
{
    /// <summary>The WMI proxy plug-in, started as the broker agent starts it and called through 078's command queue,
    /// on the HDX classes (076) and the UPM Task class (063) that the WMI stand-in serves in this process.</summary>
    [Collection("Part063")]
    public class WmiProxyPluginTests
    {
        static readonly Type[] Known = { typeof(string[]), typeof(ushort[]) };

        static byte[] Serialize<T>(T payload)
        {
            var stream = new MemoryStream();
            new DataContractSerializer(typeof(T)).WriteObject(stream, payload);
            return stream.ToArray();
        }

        static PluginSynchronousMessageResponse Call(string command, byte[] body)
        {
            var list = new PluginSynchronousMessageList();
            list.MessageList.Add(new PluginSynchronousMessage(command, body));
            return CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.WmiProxyPlugin", list).ResponseList.Single();
        }

        static T Read<T>(PluginSynchronousMessageResponse response)
        {
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Ok, response.Status);
            return (T)new DataContractSerializer(typeof(T), Known).ReadObject(new MemoryStream(response.Message));
        }

        [Fact]
        public void SelectsAndCallsTheMappedClassesAndRefusesAnUnknownCommand()
        {
            // The plug-in reads its mappings from "<its folder>\WMIProxyConfig.xml", the name that the code builds.
            string folder = Path.GetDirectoryName(typeof(WmiProxy).Assembly.Location);
            File.Copy(Path.Combine(folder, "WMIProxyConfig.xml"), folder + "\\WMIProxyConfig.xml", true);
            // The two providers' hosts register their classes in this process, as the broker agent's WMI service would serve them.
            var hdxClasses = typeof(HDX.WMI.Provider.Host.Program).Assembly.GetTypes().Where(t => t.GetCustomAttributes(false).Any(a => a.GetType().Name == "ManagementEntityAttribute")).ToArray();
            Array.ForEach(hdxClasses, InstrumentationManager.RegisterType);
            UpmService.TaskDuration = TimeSpan.FromHours(1);
            var upm = new AdminProvider();
            upm.ResetUpmProfile("S-1-5-21-1-2-3-1050");
            var task = Task.EnumerateTasks().Cast<Task>().OrderBy(t => t.TaskId).Last();
            string path = new ManagementObjectSearcher(@"root\obrotro\profiles", "select * from Task where TaskId=" + task.TaskId)
                .Get().Cast<ManagementObject>().Single().Path.Path;

            var plugin = new WmiProxy();
            new Thread(plugin.StartPlugin) { IsBackground = true }.Start();
            for (int i = 0; i < 100 && CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.WmiProxyPlugin", new PluginSynchronousMessageList()) == null; i++)
                Thread.Sleep(50);
            try
            {
                var select = new WmiSelectPayload { WhereClause = "SessionID=0" };
                select.Attributes.Add("SessionID");
                var rows = Read<List<WmiProxySelectReply>>(Call("WMISelectThinwire", Serialize(select)));
                Assert.Equal(0u, Convert.ToUInt32(rows.Single().Result["SessionID"]));

                var call = new WmiCallPayload { InstancePath = path };
                Read<WmiCallResultSet>(Call("WMICallCancelTask", Serialize(call)));
                Assert.DoesNotContain(Task.EnumerateTasks().Cast<Task>(), t => t.TaskId == task.TaskId);

                var unknown = Call("Reboot", new byte[0]);
                Assert.Equal(PluginSynchronousMessageSuccessStatus.InvalidCommand, unknown.Status);
                Assert.Equal("Invalid Command :  Reboot", Encoding.Unicode.GetString(unknown.Message));
            }
            finally
            {
                plugin.StopPlugin();
                upm.Dispose();
                Array.ForEach(hdxClasses, InstrumentationManager.UnregisterType);
            }
        }
    }
}
