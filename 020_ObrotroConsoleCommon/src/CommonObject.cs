using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// :p:CommonObjects represent are objects that behave like normal objects, with 
    /// the addition of the following characteristics:
    /// We keep track of unique ids, which are used to identify objects in Logging and for
    /// other purposes (such as long running calls being able to find the progress object
    /// they're sending events to)
    /// We provide built in logging that automatically adds commonly used information to
    /// the log calls, easing readability
    /// We keep track of a Unity Container that can provide an object with any information
    /// that it should need without that object keeping track of what it is or where to
    /// find it
    /// </summary>
    public abstract class CommonObject : IUsesUnityContainer, ICommonLog
    {
        #region Fields

        /// <summary>
        /// Resolved once, when the object is built, so later changes to the ICommonLog registration
        /// do not reach this object.
        /// </summary>
        private readonly ICommonLog _logTarget;
        /// <summary>
        /// One counter is shared by every CommonObject type in the process. The first object
        /// created gets id 1.
        /// </summary>
        private static int _uniqueIdCount;
        private int commonObjectUniqueId;
        private IUnityContainer container;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes new instance of CommonObject
        /// </summary>
        /// <param name="container">Unity container for retrieving resources (or name of the object)</param>
        /// <param name="createChildContainer">
        /// When true, a chile container will be created from the container param.
        /// This will avoid registration conflicts if multiple objects use the same interface.
        /// A typical value of false is used when the Container variable is just being used
        /// for logging purposes
        /// </param>
        protected CommonObject(IUnityContainer container, bool createChildContainer = false)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            // A child container lets this object register types without changing the parent.
            // Lookups still fall back to the parent's registrations.
            Container = createChildContainer ? container.CreateChildContainer() : container;
            // Interlocked, so objects built at the same moment on different threads never share an
            // id.
            CommonObjectUniqueId = Interlocked.Increment(ref _uniqueIdCount);
            // ICommonLog must already be registered, as CommonInitialization.Initialize does.
            // Otherwise the container cannot resolve the interface and construction fails.
            _logTarget = Container.Resolve<ICommonLog>();
        }

        #endregion

        #region ICommonLog Members

        /// <summary>
        /// The message is formatted here with invariant culture, then prefixed with the object
        /// name. Example: TraceMsg("Loaded {0}", 3) on EventBus(7) gives "EventBus(7): Loaded 3".
        /// </summary>
        public void TraceMsg([Localizable(false)] string traceMessage, params object[] args)
        {
            _logTarget.TraceMsg(
                "{0}: {1}",
                GetCommonObjectName(),
                string.Format(CultureInfo.InvariantCulture, CommonLog.FixNull(traceMessage), CommonLog.FixNulls(args)));
        }

        public void TraceErr([Localizable(false)] string traceMessage, params object[] args)
        {
            _logTarget.TraceErr(
                "{0}: {1}",
                GetCommonObjectName(),
                string.Format(CultureInfo.InvariantCulture, CommonLog.FixNull(traceMessage), CommonLog.FixNulls(args)));
        }

        public void DebugMsg([Localizable(false)] string traceMessage, params object[] args)
        {
            _logTarget.DebugMsg(
                "{0}: {1}",
                GetCommonObjectName(),
                string.Format(CultureInfo.InvariantCulture, CommonLog.FixNull(traceMessage), CommonLog.FixNulls(args)));
        }

        public void TraceEntryExit(string traceMessage, params object[] args)
        {
            _logTarget.TraceEntryExit(
                "{0} : {1}",
                GetCommonObjectName(),
                string.Format(CultureInfo.InvariantCulture, CommonLog.FixNull(traceMessage), CommonLog.FixNulls(args)));
        }

        public void TracePerformance([Localizable(false)] string traceMessage, params object[] args)
        {
            _logTarget.TracePerformance(
                "{0} : {1}",
                GetCommonObjectName(),
                string.Format(CultureInfo.InvariantCulture, CommonLog.FixNull(traceMessage), CommonLog.FixNulls(args)));
        }

        /// <summary>
        /// The scope name carries the object prefix. Example: "Load" on EventBus(7) becomes
        /// "EventBus(7) : Load".
        /// </summary>
        public LogScope EnterLogScope(string logScopeName)
        {
            return _logTarget.EnterLogScope(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} : {1}",
                    GetCommonObjectName(),
                    CommonLog.FixNull(logScopeName)));
        }

        public LogScope NewLogScope(string logScopeName)
        {
            return _logTarget.NewLogScope(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} : {1}",
                    GetCommonObjectName(),
                    CommonLog.FixNull(logScopeName)));
        }

        /// <summary>
        /// No prefix is added, because the scope is found by its id.
        /// </summary>
        public LogScope CloneLogScope(Guid logScopeId)
        {
            return _logTarget.CloneLogScope(logScopeId);
        }

        #endregion

        #region IUsesUnityContainer Members

        /// <summary>
        /// All objects need some service to have been instantiated at all      
        /// </summary>
        /// <remarks>
        /// This provides a mechanism for other interfaces to acuire resources (easy
        /// access to any registered type is required for Microsoft's Patterns &amp; Practices
        /// Commmand pattern).  This also provides a mechanism for getting a common Control-F
        /// friendly unique id that can be cross referenced between different log calls which
        /// refering back to the originating object in a human friendly way
        /// </remarks>
        public IUnityContainer Container
        {
            get
            {
                return container;
            }

            private set
            {
                container = value;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// A unique identifier for this object.  Uniqueness is over the running process for all common
        /// objects types
        /// </summary>
        public int CommonObjectUniqueId
        {
            get
            {
                return commonObjectUniqueId;
            }

            private set
            {
                commonObjectUniqueId = value;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns the name of this object
        /// </summary>
        protected virtual string GetCommonObjectName()
        {
            // Example: the seventh CommonObject created, if it is an EventBus, is named
            // "EventBus(7)". An override changes the prefix of every log line and scope name from
            // this object.
            return GetType().Name + "(" + CommonObjectUniqueId + ")";
        }

        #endregion
    }
}
