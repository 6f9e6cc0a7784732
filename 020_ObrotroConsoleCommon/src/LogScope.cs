using System;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// A utility class for logging the entry and exit of a scope.
    /// </summary>
    /// <remarks>
    /// Creating an instance of this class will immediately log the
    /// entry and exit is logged when this class is disposed of.
    /// This is most easily done with a <c>using</c> statement.
    /// </remarks>
    public sealed class LogScope : IDisposable
    {
        private readonly String _scopeName;
        private readonly Guid _scopeId;
        private readonly ICommonLog _logInstance;

        /// <summary>
        /// Initializes a new instance of the LogScope class, and outputs the entry to the log.
        /// </summary>
        /// <remarks>
        /// This is used when you wish to track the nesting of scopes, and
        /// so the scope is identified with the ID rather than the name.
        /// </remarks>        
        /// <param name="logInstance">an instance of ICommonLog that will perform the logging</param>        
        /// <param name="scopeId">an ID to use to identify this scope</param>
        public LogScope(ICommonLog logInstance, Guid scopeId) {

            // A null logInstance fails on the entry trace below.
            _logInstance = logInstance;
            _scopeId = scopeId;

            // "::+" marks entry by id only. Because _scopeName stays null here, the exit line from
            // Dispose ends with an empty name.
            _logInstance.TraceMsg("::+" + scopeId);
        }

        /// <summary>
        /// Initializes a new instance of the LogScope class, and outputs the entry to the log.
        /// </summary>
        /// <remarks>
        /// When this class is eventually Disposed of, the exit will be logged.
        /// This Constructor generates a new GUID and allows you to use the scopeName param
        /// to provide a textual description of the scope for easier readabilty.
        /// A parameter is set to showed wheter a new scope was created or not.
        /// </remarks>
        /// <param name="logInstance">an instance of ICommonLog that will perform the logging</param>  
        /// <param name="scopeName">a textual description of the scope being logged</param>
        /// <param name="newScope">Boolean variable to Indicate whether a new scope was created or not.</param>
        public LogScope(ICommonLog logInstance, String scopeName, bool newScope) {

            _logInstance = logInstance;
            // A fresh id for each instance lets same-named scopes be told apart when pairing entry
            // and exit lines.
            _scopeId = Guid.NewGuid();
            _scopeName = scopeName;
            // "::=" marks a new scope and "::+" an entered one. The exit is always "::-" with the
            // same guid.
            string scopeType = newScope ? "::=" : "::+";
            _logInstance.TraceMsg(scopeType + _scopeId + ":" + scopeName);
        }

        /// <summary>
        /// Outputs the exiting of a scope too.
        /// </summary>        
        public void Dispose() {

            // Logs every time it is called, so a second Dispose writes a second exit line.
            _logInstance.TraceMsg("::-" + _scopeId + ":" + _scopeName);
        }

        /// <summary>
        /// The ID that identifies this scope.
        /// </summary>
        public Guid ScopeId { get { return _scopeId; } }
    }
}
