/*
 * Starts the WmiProxy plug-in on a background thread and calls it by name through
 * CommandQueue.CallSynchronousMethodOnPlugin. Requests and replies are serialized with
 * DataContractSerializer. The test registers the HDX WMI classes in this process and starts the
 * UPM host as a separate mono process, which it drives over standard input and output to get a
 * task id. It then checks a select, a cancel call and the refusal of an unknown command. Cleanup
 * stops the plug-in, asks the UPM host for its tasks again and unregisters the HDX classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.WmiProxyPlugin;
using Xunit;

namespace Obrotro.Tests.Part050
{
    /// <summary>The WMI proxy plug-in, started as the broker agent starts it and called through 078's command queue,
    /// on the HDX classes (076) and the UPM Task class (063) that the WMI stand-in serves.</summary>
    [Collection("Registry")]
    public class WmiProxyPluginTests
    {
        /// <summary>
        /// These types are passed to every reply deserialization so that string and ushort arrays
        /// inside replies can be read back.
        /// </summary>
        static readonly Type[] Known = { typeof(string[]), typeof(ushort[]) };

        static byte[] Serialize<T>(T payload)
        {
            var stream = new MemoryStream();
            new DataContractSerializer(typeof(T)).WriteObject(stream, payload);
            return stream.ToArray();
        }

        /// <summary>
        /// One message goes out per call, and Single requires exactly one response to come back.
        /// </summary>
        static PluginSynchronousMessageResponse Call(string command, byte[] body)
        {
            var list = new PluginSynchronousMessageList();
            list.MessageList.Add(new PluginSynchronousMessage(command, body));
            return CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.WmiProxyPlugin", list).ResponseList.Single();
        }

        static T Read<T>(PluginSynchronousMessageResponse response)
        {
            // The status is checked first, so a failed call shows up as a status mismatch rather
            // than a serializer error.
            Assert.Equal(PluginSynchronousMessageSuccessStatus.Ok, response.Status);
            return (T)new DataContractSerializer(typeof(T), Known).ReadObject(new MemoryStream(response.Message));
        }

        [Fact]
        public void SelectsAndCallsTheMappedClassesAndRefusesAnUnknownCommand()
        {
            // The HDX classes are registered in this process; the UPM provider's host (063) runs as a process of its own,
            // and its task is reached there through the WMI stand-in.
            var hdxClasses = typeof(HDX.WMI.Provider.Host.Program).Assembly.GetTypes().Where(t => t.GetCustomAttributes(false).Any(a => a.GetType().Name == "ManagementEntityAttribute")).ToArray();
            Array.ForEach(hdxClasses, InstrumentationManager.RegisterType);
            var upm = Process.Start(new ProcessStartInfo("mono", typeof(Obrotro.UPM.Wmi.Host.Program).Assembly.Location)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // One write sends two commands: reset the UPM state for the given SID, then query
            // Task; the first output line carries "TaskId=<digits>".
            upm.StandardInput.WriteLine("reset-upm S-1-5-21-1-2-3-1050\nquery select * from Task");
            // left is declared here but assigned only in the finally block, after the host has
            // exited.
            string taskId = Regex.Match(upm.StandardOutput.ReadLine(), @"TaskId=(\d+)").Groups[1].Value, left;

            var plugin = new WmiProxy();
            new Thread(plugin.StartPlugin) { IsBackground = true }.Start();
            // The queue is polled with an empty message list up to 100 times, 50 ms apart (about 5
            // seconds), until it returns a non-null reply, meaning the plug-in is answering.
            for (int i = 0; i < 100 && CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.WmiProxyPlugin", new PluginSynchronousMessageList()) == null; i++)
                Thread.Sleep(50);
            try
            {
                var select = new WmiSelectPayload { WhereClause = "SessionID=0" };
                select.Attributes.Add("SessionID");
                var rows = Read<List<WmiProxySelectReply>>(Call("WMISelectThinwire", Serialize(select)));
                Assert.Equal(0u, Convert.ToUInt32(rows.Single().Result["SessionID"]));

                // The instance path is the machine name, then the namespace, then the Task class
                // keyed by the task id read above.
                var call = new WmiCallPayload { InstancePath = @"\\" + Environment.MachineName + @"\root\obrotro\profiles:Task.TaskId=" + taskId };
                // The result is only deserialized; Read's check of the Ok status is the actual
                // assertion.
                Read<WmiCallResultSet>(Call("WMICallCancelTask", Serialize(call)));

                var unknown = Call("Reboot", new byte[0]);
                Assert.Equal(PluginSynchronousMessageSuccessStatus.InvalidCommand, unknown.Status);
                // The refusal text comes back as UTF-16 and carries two spaces after the colon.
                Assert.Equal("Invalid Command :  Reboot", Encoding.Unicode.GetString(unknown.Message));
            }
            finally
            {
                plugin.StopPlugin();
                // Closing standard input after this last query lets the host finish, and ReadToEnd
                // collects everything it printed after the first line.
                upm.StandardInput.WriteLine("query select * from Task");
                upm.StandardInput.Close();
                left = upm.StandardOutput.ReadToEnd();
                upm.WaitForExit();
                Array.ForEach(hdxClasses, InstrumentationManager.UnregisterType);
            }
            // An empty remainder means the query after the cancel found no task; the check runs
            // after the finally so cleanup happens even when it fails.
            Assert.Equal("", left);
        }
    }
}
