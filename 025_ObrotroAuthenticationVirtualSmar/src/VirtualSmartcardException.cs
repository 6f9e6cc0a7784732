/*
 * Defines an exception that carries an error code and the inserts used to format its message, kept
 * as strings, and supports binary serialization. Only the coded constructor sets Code; the others
 * leave it at InternalError (0) with an empty Inserts list. GetObjectData and the serialization
 * constructor must use the same two key names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    [Serializable]
    public class VirtualSmartcardException : Exception
    {
        public enum ErrorCodes
        {
            InternalError = 0,
            HostNotFound = 1,
            ConnectionRefused = 2,
            AccessDenied = 3,
            UntrustedServer = 4,
            HttpErrorResponse = 5
        }

        /// <summary>
        /// The error code returned by a server (or the error handler on the client) when an error occurs while processing a request
        /// </summary>
        public ErrorCodes Code { get; private set; }

        public IList<string> Inserts { get; private set; }

        public VirtualSmartcardException(string message) : base(message)
        {
            this.Inserts = new List<string>();
        }

        public VirtualSmartcardException(string message, Exception innerException)
           : base(message, innerException)
        {
            this.Inserts = new List<string>();
        }

        /// <summary>
        /// The message is a composite format string filled from inserts, for example "Host {0}"
        /// with "a" gives "Host a". Each insert's ToString result is also kept, so a null insert
        /// makes the loop throw NullReferenceException.
        /// </summary>
        public VirtualSmartcardException(ErrorCodes code, string message, params object[] inserts)
            : base(string.Format(message, inserts))
        {
            this.Code = code;
            this.Inserts = new List<string>();
            foreach (object o in inserts)
            {
                this.Inserts.Add(o.ToString());
            }
        }

        /// <summary>
        /// Reads back the two values written by GetObjectData; Inserts is copied into a new list.
        /// </summary>
        public VirtualSmartcardException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.Code = (ErrorCodes)info.GetInt32("VirtualSmartcardException.ExceptionNumber");
            this.Inserts = new List<string>((IEnumerable<string>)info.GetValue("VirtualSmartcardException.Inserts", (typeof(IEnumerable<string>))));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("VirtualSmartcardException.ExceptionNumber", this.Code);
            // Stores the Inserts list object itself, which the serialization constructor casts
            // back to IEnumerable<string>.
            info.AddValue("VirtualSmartcardException.Inserts", this.Inserts);
        }
    }
}
