/*
 * A serializable exception that carries only a message, thrown when a requested WMI instance
 * cannot be found.
 */
using System;


namespace Obrotro.WmiProxyPlugin
{
    [Serializable]
    public class UserException : Exception
    {
        public UserException(String message)
            : base(message)
        {
        }
    }
}
