/*
 * Carries a list of exceptions as a read-only InnerExceptions collection. Every constructor fills
 * it, with an empty collection rather than null when nothing is given. When exceptions are
 * supplied, the first also becomes the base InnerException, so code that reads only InnerException
 * still gets one. The serialization constructor and GetObjectData store and restore the list under
 * the same "InnerExceptions" key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Allows multiple exceptions to be conveyed to the caller
    /// </summary>
    [Serializable]
    public class ObrotroAggregateException : Exception
    {
        public ObrotroAggregateException()
        {
            this.InnerExceptions = new ReadOnlyCollection<Exception>(new Exception[0]);
        }
        public ObrotroAggregateException(string message)
            : base(message)
        {
            this.InnerExceptions = new ReadOnlyCollection<Exception>(new Exception[0]);
        }
        public ObrotroAggregateException(string message, Exception innerException)
            : base(message, innerException)
        {
            // A null innerException leaves the list empty; otherwise it becomes the single
            // element.
            this.InnerExceptions = innerException != null
                                       ? new ReadOnlyCollection<Exception>(new[] { innerException })
                                       : new ReadOnlyCollection<Exception>(new Exception[0]); ;
        }
        /// <summary>
        /// A null or empty list gives a null base InnerException through FirstOrDefault.
        /// </summary>
        public ObrotroAggregateException(string message, IList<Exception> exceptions)
            : base(message, (exceptions == null) ? (null) : exceptions.FirstOrDefault())
        {
            // ToArray copies the list, so later changes to the caller's list do not show in
            // InnerExceptions.
            this.InnerExceptions = (exceptions != null)
                                       ? new ReadOnlyCollection<Exception>(exceptions.ToArray())
                                       : new ReadOnlyCollection<Exception>(new Exception[0]);
        }

        #region Serialization Ctor

        protected ObrotroAggregateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The as cast turns a stored value of another type into null, and the next line then
            // falls back to an empty list.
            var exceptions = info.GetValue("InnerExceptions", typeof(Exception[]))
                as Exception[];

            this.InnerExceptions = new ReadOnlyCollection<Exception>(exceptions ?? new Exception[0]);
        }
        #endregion
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            base.GetObjectData(info, context);
            // The list is stored as an array under the key that the serialization constructor
            // reads back.
            info.AddValue("InnerExceptions", this.InnerExceptions.ToArray(), typeof(Exception[]));
        }

        public ReadOnlyCollection<Exception> InnerExceptions { get; private set; }
    }
}
