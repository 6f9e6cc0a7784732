namespace Obrotro.MetaInstaller.Exceptions
{
    #region Using

    using System;

    #endregion

    /// <summary>
    /// Class is for files created prior to the 05/10 dev cycle and deals with the possible data exposure of installation information.
    /// This happens when the session files are not found on an installation.
    /// </summary>
    [Serializable]
    public class SessionMismatchException : MetaInstallerException
    {
        #region Constructor(s)

        public SessionMismatchException() : base() {}

        /// <summary>
        /// The error code is always 17, so callers cannot choose another.
        /// </summary>
        public SessionMismatchException (
            string message,
            string originator,
            string parameters,
            string descriptor) : base (message, originator, parameters, 17, descriptor) {}

        #endregion
    }
}
