using System;
using System.Runtime.CompilerServices;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Debug log of the proxy, written to standard error once initialize() has run. ENTRY and
    /// EXIT lines name the calling method.
    /// </summary>
    public class DebugLogger
    {
        public static readonly DebugLogger instance = new DebugLogger();
        volatile bool m_isInitialized;

        public void initialize()
        {
            m_isInitialized = true;
        }

        public void Emit(Guid sessionId, CdfMsgType type, [CallerMemberName] string member = "")
        {
            Emit(sessionId.ToString(), member, type);
        }

        public void Emit(string sessionId, CdfMsgType type, [CallerMemberName] string member = "")
        {
            Emit(sessionId, member, type);
        }

        public void Emit(Guid sessionId, string message, CdfMsgType type)
        {
            Emit(sessionId.ToString(), message, type);
        }

        public void Emit(string sessionId, string message, CdfMsgType type)
        {
            if (m_isInitialized)
            {
                Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2} {3}", DateTime.Now, sessionId, type, message);
            }
        }
    }
}
