/*
 * Defines an exception for errors shown in the console UI, carrying optional diagnostic Details,
 * an arbitrary CustomErrorUI object and a HideErrorDetails flag. GetObjectData adds Details to the
 * serialized state, and the static GenerateDetails reads Details from any exception.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obrotro.Console.Common
{
    [Serializable]
    public class ConsoleUIErrorException : Exception, IHideErrorDetails
    {
        #region Fields
        /// <summary>
        /// Starts true, so a new exception hides its details until a caller sets HideErrorDetails
        /// to false.
        /// </summary>
        private bool _hideErrorDetails = true;
        #endregion

        #region Constructors
        public ConsoleUIErrorException()
        {
        }

        /// <summary>
        /// Deserialization constructor that hands the stored state to the base Exception.
        /// </summary>
        protected ConsoleUIErrorException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public ConsoleUIErrorException([Localizable(true)] string message)
            : base(message)
        {
        }

        public ConsoleUIErrorException([Localizable(true)] string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion

        /// <summary>
        /// If set, this is a friendly diagnostic text explaining what went wrong with an API call
        /// </summary>
        public string Details { get; set; }

        public object CustomErrorUI { get; set; }

        #region Overridden Methods
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // Details is stored under the name GetPropertyName returns for the Details expression,
            // before the base class adds its own fields.
            info.AddValue(ReflectionUtilities.GetPropertyName<string>(() => Details), Details);

            // Let the parent save its state
            base.GetObjectData(info, context);
        } 
        #endregion

        /// <summary>
        /// Returns null when exception is null or of another type, since the as cast yields null in
        /// both cases; for example, an InvalidOperationException gives null.
        /// </summary>
        public static string GenerateDetails(Exception exception)
        {
            ConsoleUIErrorException consoleUIException = exception as ConsoleUIErrorException;
            if (consoleUIException == null)
                return null;

            return consoleUIException.Details;
        }

        public bool HideErrorDetails
        {
            get
            {
                return _hideErrorDetails;
            }
            set
            {
                _hideErrorDetails = value;
            }
        }
    }
}
