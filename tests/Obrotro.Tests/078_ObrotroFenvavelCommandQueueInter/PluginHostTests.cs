namespace Obrotro.Tests.Part078
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Obrotro.Fenvavel.CommandQueueInterface;
    using Xunit;

    /// <summary>A plug-in as the broker agent loads them: it answers synchronous messages and tells the broker of logons.</summary>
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
            SessionNotifications.RegisterLogonEventHandler(n => CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage("LoggedOn", n.SessionKey.ToString()), true));
        }
    }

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
                new StringReader("Obrotro.Tests Echo " + payload + "\nsession Logon " + key + "\nNoSuchPlugin Echo\n"), output);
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
