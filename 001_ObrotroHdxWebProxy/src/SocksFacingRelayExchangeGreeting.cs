/*
 * Two state machine events that each carry one text line: a success response line, which may be
 * null, and an error message.
 */
using System;
using Obrotro.Diagnostics;

namespace Obrotro.HdxWebProxy
{
    public class EventTunnelFormed : IStateMachineEvent
    {
        public String m_successMessage;
        public EventTunnelFormed(String responseLine)
        {
            m_successMessage = responseLine;
        }
    }

    public class EventTunnelError : IStateMachineEvent
    {
        public String m_errorMessage;
        public EventTunnelError(String errorMessage)
        {
            m_errorMessage = errorMessage;
        }
    }
}
