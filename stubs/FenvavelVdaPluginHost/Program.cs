// Stand-in for the VDA broker agent's plug-in host, which is not in the tree. It does the broker's part for the
// plug-ins and no more: loads each plug-in assembly, calls StartPlugin, hands session notifications, broker
// messages and synchronous messages to 078's CommandQueue, prints each response and what the plug-ins send to
// the broker. One instruction a line of input (see README, "Plug-in host"); StopPlugin (else Dispose) at the end of input.
namespace FenvavelVdaPluginHost
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Obrotro.Fenvavel.CommandQueueInterface;

    public static class Program
    {
        public static int Main(string[] args)
        {
            int result = Run(args, System.Console.In, System.Console.Out);
            Environment.Exit(result);
            return result;
        }

        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string[] paths = args.Length > 0 ? args
                : (ConfigurationManager.AppSettings["Plugins"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length == 0)
            {
                output.WriteLine("usage: FenvavelVdaPluginHost.exe plugin.dll... < instructions (or appSettings Plugins)");
                return -1;
            }
            var plugins = new List<object>();
            foreach (string path in paths)
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetMethod("StartPlugin", Type.EmptyTypes) != null))
                    {
                        MethodInfo start = type.GetMethod("StartPlugin", Type.EmptyTypes);
                        object plugin = start.IsStatic ? null : Activator.CreateInstance(type);
                        plugins.Add(plugin ?? type);
                        // StartPlugin may keep running (a plug-in that waits for StopPlugin): wait for it a little.
                        var thread = new Thread(() => Call(output, start, plugin)) { IsBackground = true };
                        thread.Start();
                        output.WriteLine("started " + type.FullName + (thread.Join(2000) ? "" : " (StartPlugin still running)"));
                    }
                }
                catch (Exception ex)
                {
                    output.WriteLine("cannot load " + path + ": " + ex.Message);
                }
            }
            var queue = CommandQueue.m_PluginToBrokerCommandQueue;
            bool ended = false;
            // "ended" is read before each wait too: a Drain that was running when the end was signalled resets the event.
            var drainer = new Thread(() => { while (!ended && queue.m_MessageQueuedEvent.WaitOne() && !ended) Drain(output); }) { IsBackground = true };
            drainer.Start();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    Handle(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries), output);
                }
                catch (Exception ex)
                {
                    output.WriteLine("error: " + ex.Message);
                }
                Drain(output);
            }
            foreach (object plugin in plugins)
            {
                Type type = plugin as Type ?? plugin.GetType();
                MethodInfo stop = type.GetMethod("StopPlugin", Type.EmptyTypes);
                if (stop != null) Call(output, stop, stop.IsStatic ? null : plugin);
                else (plugin as IDisposable)?.Dispose();
            }
            Drain(output);
            ended = true;
            queue.m_MessageQueuedEvent.Set();
            drainer.Join();
            return 0;
        }

        private static void Call(TextWriter output, MethodInfo method, object plugin)
        {
            try
            {
                method.Invoke(plugin, null);
            }
            catch (TargetInvocationException ex)
            {
                lock (output) output.WriteLine(method.DeclaringType.FullName + "." + method.Name + " failed: " + ex.InnerException);
            }
        }

        /// <summary>One instruction: a session notification, a message to a plug-in, or a synchronous message.</summary>
        private static void Handle(string[] f, TextWriter output)
        {
            if (f.Length == 0 || f[0].StartsWith("#")) return;
            switch (f[0])
            {
                case "session":     // session Logon|LogonComplete|Disconnect|Reconnect|PreLogoff|Terminate key [reason]
                    SessionNotifications.NotifySessionEvent(new Guid(f[2]), Parse<PluginSessionEvent>(f[1]),
                        f.Length > 3 ? Parse<PluginTerminateReasonCode>(f[3]) : PluginTerminateReasonCode.NoValue);
                    break;
                case "app":         // app AppLaunch|AppKilled key [browser]
                    SessionNotifications.NotifyAppEvent(new Guid(f[2]), Parse<PluginAppEvent>(f[1]), f.Length > 3 ? f[3] : null);
                    break;
                case "registration": // registration Registered|Deregistered|...
                    SessionNotifications.NotifyRegistrationEvent(Parse<PluginRegistrationEvent>(f[1]));
                    break;
                case "connect":     // connect Protocol_Type_Ica|...
                    SessionNotifications.NotifyConnectEvent(Parse<PluginProtocol>(f[1]));
                    break;
                case "prepare":     // prepare key reconnect domain user token succeeded
                    SessionNotifications.NotifyPrepareSessionEvent(new Guid(f[1]), bool.Parse(f[2]), f[3], f[4], f[5], bool.Parse(f[6]));
                    break;
                case "validate":    // validate key Allow|Deny|... reconnect
                    SessionNotifications.NotifyValidateSessionEvent(new Guid(f[1]), Parse<PluginValidateTicketExchangeResult>(f[2]), DateTime.UtcNow, bool.Parse(f[3]));
                    break;
                case "message":     // message plugin command [payloadFile]
                    CommandQueue.DeliverMessageToPlugin(f[1], new PluginCommandQueueMessage(f[2], f.Length > 3 ? File.ReadAllText(f[3]) : null));
                    break;
                default:            // plugin command [payloadFile]
                    var list = new PluginSynchronousMessageList();
                    list.MessageList.Add(new PluginSynchronousMessage(f[1], f.Length > 2 ? File.ReadAllBytes(f[2]) : new byte[0]));
                    PluginSynchronousMessageResponseList responses = CommandQueue.CallSynchronousMethodOnPlugin(f[0], list);
                    lock (output)
                    {
                        if (responses == null) output.WriteLine(f[0] + " " + f[1] + ": no plug-in answers");
                        else foreach (PluginSynchronousMessageResponse r in responses.ResponseList)
                                output.WriteLine(f[0] + " " + f[1] + ": " + r.Status + " [" + r.ErrorMessage + "] " + Text(r.Message));
                    }
                    break;
            }
        }

        private static T Parse<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>A payload as text: UTF-8, or UTF-16 where every second byte is 0, else base64.</summary>
        private static string Text(byte[] bytes)
        {
            if (bytes == null) return "";
            if (Array.IndexOf(bytes, (byte)0) < 0) return Encoding.UTF8.GetString(bytes);
            if (bytes.Length % 2 == 0 && bytes.Where((b, i) => i % 2 == 1).All(b => b == 0)) return Encoding.Unicode.GetString(bytes);
            return "base64:" + Convert.ToBase64String(bytes);
        }

        /// <summary>Prints and removes what the plug-ins queued for the broker.</summary>
        private static void Drain(TextWriter output)
        {
            var queue = CommandQueue.m_PluginToBrokerCommandQueue;
            queue.m_Mutex.WaitOne();
            try
            {
                lock (output)
                {
                    while (queue.m_Queue.Count > 0)
                    {
                        var entry = queue.m_Queue.Dequeue();
                        output.WriteLine("to broker from " + entry.m_TargetPlugin + (entry.m_Urgent ? " (urgent)" : "") + ": "
                            + entry.m_CommandQueueMessage.CommandName + " " + entry.m_CommandQueueMessage.PayLoad);
                    }
                    output.Flush();
                }
                queue.m_MessageQueuedEvent.Reset();
            }
            finally
            {
                queue.m_Mutex.ReleaseMutex();
            }
        }
    }
}
