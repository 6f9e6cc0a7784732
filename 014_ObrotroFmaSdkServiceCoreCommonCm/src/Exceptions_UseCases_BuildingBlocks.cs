using System;

namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>
    ///     Exception which is used for invalid bearer tokens
    /// </summary>
    [Serializable]
    public class InvalidBearerTokenException : Exception
    {
        /// <summary>
        /// Only a message constructor exists, so no inner exception can be attached.
        /// </summary>
        public InvalidBearerTokenException(string message) : base(message)
        {
        }
    }

    /// <summary>
    ///     Unauthorized access in case of logging
    /// </summary>
    [Serializable]
    public class LoggingAccessException : UnauthorizedAccessException
    {
        /// <summary>
        /// Deriving from UnauthorizedAccessException means existing catch blocks for that base type
        /// also catch this exception.
        /// </summary>
        public LoggingAccessException(string message) : base(message)
        {
        }
    }
}
