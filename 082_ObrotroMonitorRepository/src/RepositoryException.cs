using System;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Exception class for errors with the repository
    /// </summary>
    [Serializable]
    public class RepositoryException : Exception
    {
        /// <summary>
        /// Constructor for creating the exception with an inner exception
        /// </summary>
        /// <param name="message">
        /// Message to set in exception
        /// </param>
        /// <param name="innerException">
        /// Inner exception to save with the exception
        /// </param>
        public RepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Standard serialization constructor
        /// </summary>
        /// <param name="info">
        /// Serialized information
        /// </param>
        /// <param name="sc">
        /// Streaming context to get information from
        /// </param>
        protected RepositoryException(SerializationInfo info, StreamingContext sc) : base(info, sc)
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public RepositoryException()
        {
        }

        /// <summary>
        /// Constructor for creating the exception with a message
        /// </summary>
        /// <param name="message">
        /// Message to set in exception
        /// </param>
        public RepositoryException(string message) : base(message)
        {
        }
    }
}
