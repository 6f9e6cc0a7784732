namespace Obrotro.Tests.Part078
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Xunit;

    /// <summary>A plug-in as the broker agent loads them: it answers synchronous messages and tells the broker of completed
    /// logons (the logon itself also reaches the other plug-ins that the run's tests start in this process).</summary>
    public class EchoTestPlugin
    {
        public void StartPlugin()
        {
            CommandQueue.RegisterProcessSynchronousMessageDelegate(list =>
            {
                var responses = new PluginSynchronousMessageResponseList();
                responses.ResponseList.AddRange(list.MessageList.Select(m => new PluginSynchronousMessageResponse(
                    PluginSynchronousMessageSuccessStatus.Ok, "", Encoding.UTF8.GetBytes(m.CommandName + "=" + Encoding.UTF8.GetString(m.Message)))));
                return responses;
            });
            SessionNotifications.RegisterLogonCompleteEventHandler(n => CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage("LoggedOn", n.SessionKey.ToString()), true));
        }
    }

    [Collection("Registry")] // with the other tests that run the host: the broker queue is one per process
    public class PluginHostTests
    {
        /// <summary>
        /// The host starts the plug-in, routes a synchronous message to it through CallSynchronousMethodOnPlugin,
        /// hands it a logon, and prints what the plug-in queues for the broker with the plug-in's name.
        /// </summary>
        [Fact]
        public void RoutesMessagesToAndFromAPlugin()
        {
            string payload = Path.GetTempFileName();
            File.WriteAllText(payload, "hello");
            Guid key = Guid.NewGuid();
            var output = new StringWriter();
            int code = FenvavelVdaPluginHost.Program.Run(new[] { typeof(EchoTestPlugin).Assembly.Location },
                new StringReader("Obrotro.Tests Echo " + payload + "\nsession LogonComplete " + key + "\nNoSuchPlugin Echo\n"), output);
            File.Delete(payload);

            string text = output.ToString();
            Assert.Equal(0, code);
            Assert.Contains("started " + typeof(EchoTestPlugin).FullName, text);
            Assert.Contains("Obrotro.Tests Echo: " + PluginSynchronousMessageSuccessStatus.Ok + " [] Echo=hello", text);
            Assert.Contains("to broker from Obrotro.Tests (urgent): LoggedOn " + key, text);
            Assert.Contains("NoSuchPlugin Echo: no plug-in answers", text);
        }
    }
}
