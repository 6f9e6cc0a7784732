/*
 * Declares shared contracts for diagnostic logging with named scopes, typed event broadcasting,
 * progress and task reporting, component metadata, Unity container access and zonable items. It
 * also defines a two-part identifier struct, an enum of IP address resolve methods and a flag enum
 * for choosing machine properties. Only declarations appear here, so behaviour comes from the
 * implementers.
 */
namespace Obrotro.Console.Common
{
    /// <summary>
    /// Message formats are marked Localizable(false), so they are diagnostic text, unlike the
    /// Localizable(true) user-facing messages of ITaskLogger.
    /// </summary>
    public interface ICommonLog
    {
        void TraceMsg([System.ComponentModel.Localizable(false)] string traceMessage, params object[] args);
        void TraceErr([System.ComponentModel.Localizable(false)] string traceMessage, params object[] args);
        void DebugMsg([System.ComponentModel.Localizable(false)] string traceMessage, params object[] args);
        void TraceEntryExit(string traceMessage, params object[] args);
        void TracePerformance([System.ComponentModel.Localizable(false)] string traceMessage, params object[] args);
        /// <summary>
        /// Scopes can be entered by name, created new by name, or cloned from an existing scope's
        /// Guid.
        /// </summary>
        LogScope EnterLogScope(string logScopeName);
        LogScope NewLogScope(string logScopeName);
        LogScope CloneLogScope(System.Guid logScopeId);
    }
    public interface IComponentInfo
    {
        string Version { get; }
        string ComponentName { get; }
        string ErrorIdPrefix { get; }
    }
    public interface IEventBus
    {
        void Subscribe<T>(System.EventHandler<T> handler) where T : System.EventArgs;
        void Unsubscribe<T>(System.EventHandler<T> handler) where T : System.EventArgs;
        bool Broadcast<T>(object sender, T args) where T : System.EventArgs;
    }
    public interface IHideErrorDetails
    {
        bool HideErrorDetails { get; }
    }
    public interface ILogTarget
    {
        void TraceEntryExit(string traceMessage, params object[] args);
        void TraceMsg(string traceMessage, params object[] args);
        /// <summary>
        /// Unlike the other trace methods, this overload lets the caller pick the severity level.
        /// </summary>
        void TraceMsg(Obrotro.Diagnostics.Trace.SeverityLevel logLevel, string traceMessage, params object[] args);
        void TraceErr(string traceMessage, params object[] args);
        void TracePerformance(string traceMessage, params object[] args);
        void DebugMsg(string traceMessage, params object[] args);
    }
    public interface IProgressReporter
    {
        [System.ComponentModel.Localizable(true)]
        string Title { get; set; }
        [System.ComponentModel.Localizable(true)]
        string DescriptionContents { get; set; }
        bool IsIndeterminate { get; set; }
        double ProgressMaximum { get; set; }
        /// <summary>
        /// There is no setter, so the value changes only through UpdateProgress.
        /// </summary>
        double ProgressValue { get; }
        /// <summary>
        /// The function maps the current value to the new one, so v =&gt; v + 1 adds one step,
        /// taking 3 to 4.
        /// </summary>
        void UpdateProgress(System.Func<double, double> progressUpdater);
    }
    public interface ITaskLogger
    {
        void StartStep([System.ComponentModel.Localizable(true)] string stepName);
        /// <summary>
        /// Details are optional, and the flag says whether the details string is XHTML rather than
        /// plain text.
        /// </summary>
        void ReportError([System.ComponentModel.Localizable(true)] string message, string details = null, bool detailsAreXhtmlFormatted = false);
        void ReportWarning([System.ComponentModel.Localizable(true)] string message, string details = null, bool detailsAreXhtmlFormatted = false);
        void ReportSuccess([System.ComponentModel.Localizable(true)] string message, string details = null, bool detailsAreXhtmlFormatted = false);
        void ReportInfo([System.ComponentModel.Localizable(true)] string message, string details = null, bool detailsAreXhtmlFormatted = false);
    }
    public interface IUniqueIdentifier
    {
        string GetUniqueIdentifier();
    }
    public interface IUsesUnityContainer
    {
        Unity.IUnityContainer Container { get; }
    }
    public interface IZonableItem : IZonableItemIdentifier, System.ICloneable
    {
        /// <summary>
        /// Nullable, so an item may have no zone assigned.
        /// </summary>
        System.Nullable<System.Guid> ZoneId { get; set; }
        ZonableItemType Type { get; }
        string ZonableItemName { get; }
        string ZoneName { get; set; }
        string ZonableItemDescription { get; }
    }
    public interface IZonableItemIdentifier
    {
        string ZonableItemId { get; }
    }
    /// <summary>
    /// The two fields together make a 64-bit value, an unsigned low half and a signed high half.
    /// </summary>
    internal struct LUID
    {
        internal uint LowPart;
        internal int HighPart;
    }
    public enum MachineIPAddressResolveMethod
    {
        /// <summary>
        /// Unknown is 0, the enum's default value, so an unset field reads Unknown rather than
        /// None.
        /// </summary>
        Unknown = 0,
        None = 1,
        HostName = 2,
        NetBios = 3,
    }
    [System.Flags]
    public enum MachineProperty : uint
    {
        None = 0,
        Sid = 1,
        DnsName = 2,
        SamName = 4,
        ServicePrincipalNames = 8,
        IPAddress = 16,
        CanonicalName = 32,
        DistinguishedName = 64,
        Guid = 128,
        DomainName = 256,
        ForestName = 512,
        SamAccountName = 1024,
        Disabled = 2048,
        Locked = 4096,
        DirectoryServer = 8192,
        /// <summary>
        /// This is uint.MaxValue, so it sets every bit, including bits that no named property uses.
        /// </summary>
        All = 4294967295,
    }
}
