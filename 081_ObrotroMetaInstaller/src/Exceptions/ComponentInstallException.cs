namespace Obrotro.MetaInstaller.Exceptions
{
    #region Using

    using System;
    using System.Runtime.Serialization;

    #endregion

    [Serializable]
    public class ComponentInstallException : MetaInstallerException
    {
        #region Constructor(s)

        public ComponentInstallException() : base() { }

        /// <summary>
        /// Needed so the exception can be restored after serialization; it has no fields of its own
        /// to read.
        /// </summary>
        protected ComponentInstallException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public ComponentInstallException(string message, string originator, string parameters, int errorCode, string descriptor): base(message, originator, parameters, errorCode, descriptor)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Short reason for failure
        /// </summary>
        public string ComponentFailureReason{ get; set;}

        /// <summary>
        /// Link to more information
        /// </summary>
        public string ComponentFailureArticleLink{ get; set;}

        /// <summary>
        /// Where you can look for more information
        /// </summary>
        public string ComponentLog{ get; set;}

        #endregion

        #region Methods

        /// <summary>
        /// Prints the message, appended with the failure reason and log path. 
        /// Suitable for a console app.
        /// </summary>
        /// <returns>Returns a string representation of the current message and more details
        /// specific to this exception.</returns>
        public override string ToString()
        {
            // Only the reason and log path are shown; the message, article link and stack trace
            // are left out, and a null reason gives a string starting with " Log Path:".
            return this.ComponentFailureReason + " Log Path: " + this.ComponentLog;
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The three failure properties are not written here, so they come back null after
            // serialization.
            base.GetObjectData(info, context);
        }
        
        #endregion
    }
}
