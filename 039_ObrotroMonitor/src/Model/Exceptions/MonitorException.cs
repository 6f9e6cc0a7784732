using System;

namespace Obrotro.Monitor.Model.Exceptions
{
    /// <summary>
    /// A failure of a Monitor query that its caller reports with the message.
    /// </summary>
    public class MonitorException : Exception
    {
        public MonitorException(string message) : base(message)
        {
        }
    }
}
