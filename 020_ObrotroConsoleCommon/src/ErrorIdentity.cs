using System;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// Represents an all-purpose identity for an error situation.  For example, a very simple error
    /// providing framework would provide only a "unique error Id" which is being used as
    /// ErrorIdentity in this case.  In a less simple case, an error reporting framework could
    /// provide this object with a unique error Id as well as other information (exe and source function used
    /// during an error reporting). As another example in which there is no unique key available, the identity 
    /// of the error could be all the raw data (the "functional arguments") which caused the difference.
    /// </summary>
    /// <remarks>
    /// Note that this class does NOT implement equality or hashcode overrides - because "IsErrorId" being
    /// false could mean that we don't want error messages to overwrite each other, whereas "IsErrorId" being true
    /// could mean that we would want error messages to overwrite each other.  Consumers of these objects need to
    /// consider how best to use the "Identity" member.
    /// </remarks>
    public sealed class ErrorIdentity
    {
        #region Constructors

        /// <summary>
        /// Private, so instances come only from the two factories, which set IsErrorId. A null
        /// identity throws; an empty string is accepted.
        /// </summary>
        private ErrorIdentity(string identity, bool isErrorId)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }

            Identity = identity;
            IsErrorId = isErrorId;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// buildup static method to create ErrorIdentity by error id string
        /// </summary>
        /// <param name="errorId">error id</param>
        /// <returns>object created by error id</returns>
        public static ErrorIdentity ErrorIdentityFromErrorId(string errorId)
        {
            // IsErrorId is true: Identity holds a unique error id, so errors with the same
            // Identity may be meant to replace each other.
            return new ErrorIdentity(errorId, true);
        }

        /// <summary>
        /// build up method to create ErrorIdentity by identifying string info
        /// </summary>
        /// <param name="identifyingInfo">
        /// identifying string info provided from error
        /// </param>
        /// <returns>object created based on identifying string info</returns>
        public static ErrorIdentity ErrorIdentityFromRawIdentityInformation(string identifyingInfo)
        {
            // IsErrorId is false: Identity holds the raw data that caused the error, which callers
            // may not want to merge.
            return new ErrorIdentity(identifyingInfo, false);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Identity string
        /// </summary>
        public string Identity { get; private set; }

        /// <summary>
        /// flag indicating if identity string is from error id
        /// </summary>
        public bool IsErrorId { get; private set; }
        #endregion
    }
}
