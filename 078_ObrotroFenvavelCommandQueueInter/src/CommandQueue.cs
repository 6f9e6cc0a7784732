/*
 * Routes command messages between plugin assemblies and a broker in both directions. Plugins
 * register one handler per assembly, keyed by the assembly file name without its extension. The
 * broker side then calls DeliverMessageToPlugin or CallSynchronousMethodOnPlugin with that name:
 * an unregistered name means the message is dropped or the call returns null. In the other
 * direction, SendMessageToBroker stamps each message with the caller's assembly name, appends it
 * to one shared queue under a mutex and signals an event for whoever drains it. The handler
 * dictionaries and the queue object are static, so every plugin in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    public static class CommandQueue
    {
        /// <summary>
        /// Created once at type initialization and shared by every caller of SendMessageToBroker;
        /// because it is internal, other code in this assembly can reach its queue, event, mutex
        /// and stop flag.
        /// </summary>
        internal static PluginToBrokerCommandQueue m_PluginToBrokerCommandQueue = new PluginToBrokerCommandQueue();

        /// <summary>
        /// Uses a case-insensitive comparer, so "Foo" and "FOO" reach the same handler;
        /// SyncMsgEventCrossReference below uses the default comparer and is case-sensitive.
        /// </summary>
        private static readonly Dictionary<String, MessageFromBrokerEventHandler> MsgEventCrossReference = new Dictionary<String, MessageFromBrokerEventHandler>(StringComparer.InvariantCultureIgnoreCase);
        private static readonly Dictionary<String, ProcessSynchronousMessageDelegate> SyncMsgEventCrossReference = new Dictionary<String, ProcessSynchronousMessageDelegate>();

        /// <summary>
        /// Calls the single handler registered under the name on the current thread; if no plugin
        /// registered that name, the message is discarded without error.
        /// </summary>
        internal static void DeliverMessageToPlugin(String pluginAssemblyName, PluginCommandQueueMessage message)
        {
            MessageFromBrokerEventHandler messageFromBrokerEventHandler = null;
            if (MsgEventCrossReference.TryGetValue(pluginAssemblyName, out messageFromBrokerEventHandler))
            {
                messageFromBrokerEventHandler(message);
            }
        }

        /// <summary>
        /// Passes the whole list to the registered delegate and returns its response unchanged, so
        /// callers must handle a null result when no delegate matches the exact-case name.
        /// </summary>
        public static PluginSynchronousMessageResponseList CallSynchronousMethodOnPlugin(String pluginAssemblyName, PluginSynchronousMessageList messageList)
        {
            ProcessSynchronousMessageDelegate processSynchronousMessageDelegate = null;
            if (SyncMsgEventCrossReference.TryGetValue(pluginAssemblyName, out processSynchronousMessageDelegate))
            {
                return processSynchronousMessageDelegate(messageList);
            }
            else
            {
                // returning null for future compatibility. When we implement lists, this might
                // return a an empty response list object instead
                return null;
            }
        }

        /// <summary>
        /// The message is dropped without error when the queue or event is null or when
        /// m_StopQueuingMessages is set, so the caller cannot tell whether it was queued.
        /// </summary>
        public static void SendMessageToBroker(PluginCommandQueueMessage message, bool urgent)
        {
            if (m_PluginToBrokerCommandQueue.m_Queue != null && m_PluginToBrokerCommandQueue.m_MessageQueuedEvent != null)
            {
                //Note: Lock is not used here because all os the items being locked on is on the thread
                //which has the event handler registered. So there will be no deadlock.
                try
                {
                    // The mutex serialises access to m_Queue, since Queue<T> does not support
                    // concurrent writers and readers; the finally releases it even if
                    // GetCallingAssembly or Enqueue throws.
                    m_PluginToBrokerCommandQueue.m_Mutex.WaitOne();

                    if (!m_PluginToBrokerCommandQueue.m_StopQueuingMessages)
                    {
                        // GetCallingAssembly here is the plugin assembly that called
                        // SendMessageToBroker, so the sender is recorded without the plugin
                        // passing its name; for Foo.dll this gives Foo.
                        String pluginAssemblyName = Assembly.GetCallingAssembly().GetName().Name;
                        m_PluginToBrokerCommandQueue.m_Queue.Enqueue(new PluginToBrokerCommandQueueEntry(pluginAssemblyName, message, urgent));
                        // A ManualResetEvent stays signalled after Set until something resets it,
                        // so messages queued before the reader wakes simply wait together in the
                        // queue.
                        m_PluginToBrokerCommandQueue.m_MessageQueuedEvent.Set();
                    }
                }
                finally
                {
                    m_PluginToBrokerCommandQueue.m_Mutex.ReleaseMutex();
                }
            }
        }

        public static void RegisterMessageFromBrokerEventHandler(MessageFromBrokerEventHandler handler)
        {
            // Uses the caller's manifest module file name, such as Foo.dll, which the two-argument
            // overload strips to Foo.
            CommandQueue.RegisterMessageFromBrokerEventHandler(handler, Assembly.GetCallingAssembly().ManifestModule.Name);
        }

        public static void RegisterMessageFromBrokerEventHandler(MessageFromBrokerEventHandler handler,
                                 String pluginAssemblyName)
        {
            MessageFromBrokerEventHandler messageFromBrokerEventHandler = null;
            String baseAssemblyName;
            // Strips any directory and the extension, so "plugins/Foo.dll" and "Foo.dll" both give
            // Foo; a null or empty result registers nothing.
            baseAssemblyName = Path.GetFileNameWithoutExtension(pluginAssemblyName);
            if (!String.IsNullOrEmpty(baseAssemblyName))
            {
                // The first handler registered for a name wins; a later one for the same name in
                // any letter case is ignored without error rather than replacing it.
                if (!MsgEventCrossReference.TryGetValue(baseAssemblyName, out messageFromBrokerEventHandler))
                {
                    MsgEventCrossReference.Add(baseAssemblyName, handler);
                }
            }
        }


        public static void DeRegisterMessageFromBrokerEventHandler(MessageFromBrokerEventHandler handler)
        {
            CommandQueue.DeRegisterMessageFromBrokerEventHandler(handler, Assembly.GetCallingAssembly().ManifestModule.Name);
        }

        public static void DeRegisterMessageFromBrokerEventHandler(MessageFromBrokerEventHandler handler,
                                 String pluginAssemblyName)
        {
            // Removes whatever is registered under the stripped name; a name with no entry is
            // ignored, but a null name yields null from Path and Dictionary.Remove throws
            // ArgumentNullException.
            MsgEventCrossReference.Remove(Path.GetFileNameWithoutExtension(pluginAssemblyName));
        }

        public static void RegisterProcessSynchronousMessageDelegate(ProcessSynchronousMessageDelegate handler)
        {
            CommandQueue.RegisterProcessSynchronousMessageDelegate(handler, Assembly.GetCallingAssembly().ManifestModule.Name);
        }

        public static void RegisterProcessSynchronousMessageDelegate(ProcessSynchronousMessageDelegate handler,
                                 String pluginAssemblyName)
        {
            ProcessSynchronousMessageDelegate processSynchronousMessageDelegate = null;
            String baseAssemblyName;
            baseAssemblyName = Path.GetFileNameWithoutExtension(pluginAssemblyName);
            if (!String.IsNullOrEmpty(baseAssemblyName))
            {
                // As with broadcast handlers, the first delegate per name is kept and later ones
                // are ignored, but matching here is case-sensitive.
                if (!SyncMsgEventCrossReference.TryGetValue(baseAssemblyName, out processSynchronousMessageDelegate))
                {
                    SyncMsgEventCrossReference.Add(baseAssemblyName, handler);
                }
            }
        }
    }

    /// <summary>
    /// One queued outgoing message; SendMessageToBroker fills m_TargetPlugin with the sending
    /// assembly's name.
    /// </summary>
    internal class PluginToBrokerCommandQueueEntry
    {
        public PluginCommandQueueMessage m_CommandQueueMessage { get; set; }
        public String m_TargetPlugin;
        public Boolean m_Urgent { get; set; }

        public PluginToBrokerCommandQueueEntry(String target, PluginCommandQueueMessage message, Boolean urgent)
        {
            m_TargetPlugin = target;
            m_CommandQueueMessage = message;
            m_Urgent = urgent;
        }
    }

    /// <summary>
    /// Holds the shared outgoing queue, its signal event and the mutex guarding both; once
    /// m_StopQueuingMessages is true, SendMessageToBroker drops every new message.
    /// </summary>
    internal class PluginToBrokerCommandQueue : IDisposable
    {
        public Queue<PluginToBrokerCommandQueueEntry> m_Queue { get; set; }
        public ManualResetEvent m_MessageQueuedEvent { get; set; }
        public System.Threading.Mutex m_Mutex { get; set; }
        private Boolean m_Disposed;
        public Boolean m_StopQueuingMessages;

        public PluginToBrokerCommandQueue()
        {
            m_Disposed = false;
            m_Queue = new Queue<PluginToBrokerCommandQueueEntry>();
            m_MessageQueuedEvent = new ManualResetEvent(false);
            m_Mutex = new Mutex();
            m_StopQueuingMessages = false;
        }

        ~PluginToBrokerCommandQueue()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose closes the event, at most once thanks to m_Disposed; the
        /// finalizer passes false and touches nothing, as the dispose pattern keeps finalizers away
        /// from other managed objects.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Prevent multiple calls to Dispose
                if (m_Disposed)
                    return;
                m_Disposed = true;
                m_MessageQueuedEvent.Close();
            }
        }
    }
}
