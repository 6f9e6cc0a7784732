namespace Obrotro.MetaInstaller.Exceptions
{
    #region Using

    using System;
    using System.Runtime.Serialization;

    #endregion

    [Serializable]
    public class MetaInstallerException : Exception
    {
        #region Nested Types

        public enum MetainstallerErrorCode
        {
            Success = 0,
            LicenseServerConfigToolNotFound = -1002,
            LicenseServerConfigToolFailed = -1003,
            LicenseServerPortInUse = -1004
        }

        #endregion

        #region Constructor(s)

        public MetaInstallerException() : base() { }

        /// <summary>
        /// This is the only constructor that can create a non-fatal exception.
        /// </summary>
        public MetaInstallerException(string message, bool fatal) : base(message) { this.Fatal = fatal; }

        /// <summary>
        /// Fatal is not read from serialized data; a restored exception is always fatal.
        /// </summary>
        protected MetaInstallerException(SerializationInfo info, StreamingContext context) :
            base(info, context) { this.Fatal = true; }

        public MetaInstallerException(string message, Exception innerException)
            : base(message, innerException) { this.Fatal = true; }

        public MetaInstallerException(string message, string descriptor): this(message, default(string), default(string), default(int), descriptor)
        {}

        /// <summary>
        /// The originator becomes the component's type name; a null component throws
        /// NullReferenceException.
        /// </summary>
        public MetaInstallerException(string message, IInstallableComponent component, string descriptor)
            : this(message, originator:component.GetType().Name, parameters:default(string), errorCode:default(int), descriptor: descriptor)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Error message that user will see.</param>
        /// <param name="originator">Source that triggered the error.</param>
        /// <param name="parameters">Optional parameters for the given originator.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="descriptor">More indepth description of the error.</param>
        public MetaInstallerException(
            string message,
            string originator,
            string parameters,
            int errorCode,
            string descriptor)
            : this(message, true)
        {
            // This repeats the true already set by the chained constructor, so this overload is
            // always fatal.
            this.Fatal = true;
            this.Originator = originator;
            this.Parameters = parameters;
            this.ErrorCode = errorCode;
            this.Descriptor = descriptor;
        }

        #endregion

        #region Properties

        public bool Fatal { get; set; }

        /// <summary>
        /// Source that triggered the error.
        /// </summary>
        public string Originator { get; set; }

        /// <summary>
        /// Parameters needed to execute the error code.
        /// </summary>
        public string Parameters { get; set; }

        /// <summary>
        /// The error code of the failure.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Description that can be used in the MSI log to debug
        /// </summary>
        public string Descriptor { get; set; }

        #endregion

        #region Methods

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Originator, Parameters, ErrorCode and Descriptor are not written, so they are lost
            // after serialization.
            base.GetObjectData(info, context);
        }

        #endregion
    }
}
