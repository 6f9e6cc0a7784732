#region Directives

using System;
using System.Configuration;
using System.Linq;
using Obrotro.Diagnostics;

#endregion

namespace Obrotro.Console.Common
{
/// <summary>
/// Implementation of ICommonLog - a wrapper around logging into CDF
/// </summary>
    public class CommonLog : ICommonLog
    {
        /// <summary>
        /// Put in place of null messages, scope names and arguments, so the log target never
        /// receives null.
        /// </summary>
        private const string NullPlaceholder = "[Null]";

        #region Fields

        private readonly ILogTarget _logTarget;

        #endregion

        #region Constructors

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="cdfTraceModule">The basic CDF trace module type.  Usually this is the type of the main program running</param>
        /// <param name="baseModuleName">Name of the component or product which we're logging for</param>
        /// <param name="appConfig">App configuration</param>
        public CommonLog(Type cdfTraceModule, string baseModuleName, Configuration appConfig)
            : this(new LogTarget(cdfTraceModule, baseModuleName, appConfig))
        {
        }

        /// <summary>
        /// Used for Unit Test injection of a log target.  Shouldn't be
        /// used by anyone else.
        /// </summary>
        /// <param name="logTarget">The target of the log</param>
        public CommonLog(ILogTarget logTarget)
        {
            // A null target is rejected here, so the logging methods never need to check for one.
            if (logTarget == null)
            {
                throw new ArgumentNullException("logTarget");
            }

            _logTarget = logTarget;
        }

        #endregion

        #region ICommonLog Members

        /// <summary>
        /// Generates a trace log entry
        /// </summary>
        /// <param name="traceMessage">The trace message</param>
        /// <param name="args">Optional formatting arguments</param>
        public void TraceMsg(string traceMessage, params object[] args)
        {
            // With a null argument, a format such as "Value {0}" logs "Value [Null]" instead of
            // "Value ".
            _logTarget.TraceMsg(FixNull(traceMessage), FixNulls(args));
        }

        /// <summary>
        /// Generates an error log entry
        /// </summary>
        /// <param name="traceMessage">The trace message</param>
        /// <param name="args">Optional formatting arguments</param>
        public void TraceErr(string traceMessage, params object[] args)
        {
            _logTarget.TraceErr(FixNull(traceMessage), FixNulls(args));
        }

        /// <summary>
        /// Generates a debug log entry
        /// </summary>
        /// <param name="traceMessage">The trace message</param>
        /// <param name="args">Optional formatting arguments</param>
        public void DebugMsg(string traceMessage, params object[] args)
        {
            _logTarget.DebugMsg(FixNull(traceMessage), FixNulls(args));
        }

        /// <summary>
        /// Generates trace log entries stating that something is entering and exiting.
        /// The trace message will have "Entering " and "Exiting " placed in
        /// front of it
        /// </summary>
        public void TraceEntryExit(string traceMessage, params object[] args)
        {
            _logTarget.TraceEntryExit(FixNull(traceMessage), FixNulls(args));
        }

        /// <summary>
        /// Generates a performance log entry
        /// </summary>
        public void TracePerformance(string traceMessage, params object[] args)
        {
            _logTarget.TracePerformance(FixNull(traceMessage), FixNulls(args));
        }

        /// <summary>
        /// Enter new log scope.  An algorithm could log that it is within
        /// a a well known algorithm scope, so all logs generated from
        /// that point until control leaves the algorithm will have the
        /// algorithm name and a id for this "instance" of the algorithm.
        /// </summary>
        /// <param name="logScopeName">Name of the log scope</param>
        /// <returns>A LogScope object which will allow control of the log scope.
        /// When the LogScope object is disposed the log scope will be exited</returns>
        public LogScope EnterLogScope(string logScopeName)
        {
            // Differs from NewLogScope only in passing false; what that flag does is decided by
            // LogScope.
            return new LogScope(this, FixNull(logScopeName), false);
        }

        /// <summary>
        /// Enter new log scope.  An algorithm could log that it is within
        /// a a well known algorithm scope, so all logs generated from
        /// that point until control leaves the algorithm will have the
        /// algorithm name and a id for this "instance" of the algorithm.  If
        /// this log scope "nests" into another set of log scopes then any
        /// new log scopes created via this call will nest into this new scope
        /// and all logs generated from this LogScope up to any other will
        /// have this LogScope and any nested LogScope in their log information
        /// </summary>
        /// <param name="logScopeName">Name of the log scope</param>
        /// <returns>A LogScope object which will allow control of the log scope.
        /// When the LogScope object is disposed the log scope will be exited</returns>
        public LogScope NewLogScope(string logScopeName)
        {
            // Passes true, which sets this scope apart from EnterLogScope.
            return new LogScope(this, FixNull(logScopeName), true);
        }

        /// <summary>
        /// Clone a previously created LogScope.  Scopes will be cloned even if
        /// they have already been destroyed (disposed) and other logscopes have overwritten its
        /// place (However, there is a finite number of cached scopes, so a scope that
        /// is older will eventually be destroyed, but there is ample cache for a reasonable
        /// number of re-uses).  Using this method instead of calling NewLogScope will use
        /// a previously cached scope and will allow the ids of scopes to remain constant even
        /// over lifetimes of objects
        /// </summary>
        /// <param name="logScopeId">Id of the scope to clone</param>
        /// <returns>A LogScope object which will allow control of the log scope.
        /// When the LogScope object is disposed the original log scope will be exited again</returns>
        public LogScope CloneLogScope(Guid logScopeId)
        {
            // The id is passed on unchanged. No null handling is needed because Guid is a value
            // type.
            return new LogScope(this, logScopeId);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns a string that is guaranteed to be non-null
        /// </summary>
        /// <param name="message">input message, may or may not be null</param>
        /// <returns>message exactly, or non-null placeholder</returns>
        internal static string FixNull(string message)
        {
            // Only null is replaced; an empty string is returned as is.
            return (message == null) ? NullPlaceholder : message;
        }

        /// <summary>
        /// Returns an args array that is guaranteed to not be null OR contain any null strings
        /// </summary>
        internal static object[] FixNulls(object[] args)
        {
            // A null array, such as a single null passed for params, becomes one placeholder.
            if (args == null)
            {
                return new object[] { NullPlaceholder };
            }

            // When no element is null, the caller's own array is returned, not a copy. Any null
            // element is replaced, not only strings.
            if (args.All(x => x != null))
            {
                return args;
            }

            // The new array leaves the caller's array untouched. Example: { 1, null } becomes { 1,
            // "[Null]" }.
            object[] newArgs = new object[args.Length];

            for (int i = 0; i < args.Length; i++)
            {
                newArgs[i] = args[i] ?? NullPlaceholder;
            }

            return newArgs;
        }

        #endregion
    }
}
