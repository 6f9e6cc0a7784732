using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Published under the Id key, so each instance needs a distinct Id; the timestamp set in the
    /// constructor is not derived from the usage data.
    /// </summary>
    [DataServiceKey("Id")]
    public class UserApplicationUsageSummary
    {
        public UserApplicationUsageSummary()
        {
            // Id only fills the DataServiceKey; objects built in quick succession each get their
            // own key value.
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }
        public int UserApplicationUsageCount { get; set; }
        public int TotalApplicationInstances { get; set; }

        public int TotalApplicationLaunches { get; set; }

        public double ApplicationUsageDurationInHours { get; set; }

        /// <summary>
        /// With the average taken as duration over sessions, 10 hours across 4 instances gives 2.5.
        /// </summary>
        public double AverageApplicationUsageInHours { get; set; }
    }

    /// <summary>
    /// Overall totals across applications; same DateTime.Now key rule as the other summaries.
    /// </summary>
    [DataServiceKey("Id")]
    public class ApplicationUsageSummary
    {
        public ApplicationUsageSummary()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }
        public int ApplicationUsageCount { get; set; }
        public int PeakConcurrentApplicationInstances { get; set; }

        /// <summary>
        /// Total application instances for the application
        /// </summary>
        public int TotalApplicationInstances { get; set; }

        /// <summary>
        /// Total application launches
        /// </summary>
        public int TotalApplicationLaunches { get; set; }

        /// <summary>
        /// Total application usage duration in hours
        /// </summary>
        public double ApplicationUsageDurationInHours { get; set; }

        /// <summary>
        /// Distinct user count for each application
        /// </summary>
        public int? DistinctUsers { get; set; }
    }

    /// <summary>
    /// Per-application row; DistinctUsers is nullable so an application without a user count can be
    /// reported as null.
    /// </summary>
    [DataServiceKey("Id")]
    public class ApplicationUsage
    {
        public ApplicationUsage()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        public Guid ApplicationId { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationFolder { get; set; }

        public int PeakConcurrentApplicationInstances { get; set; }

        /// <summary>
        /// Total application instances for the application
        /// </summary>
        public int TotalApplicationInstances { get; set; }

        /// <summary>
        /// Total application launches
        /// </summary>
        public int TotalApplicationLaunches { get; set; }

        /// <summary>
        /// Total application usage duration in hours
        /// </summary>
        public double ApplicationUsageDurationInHours { get; set; }

        /// <summary>
        /// Distinct user count for each application
        /// </summary>
        public int? DistinctUsers { get; set; }
    }

    [DataServiceKey("Id")]
    public class LogOnDurationDetails
    {
        public LogOnDurationDetails()
        {
            Id = ServiceKeyTime.Next();
        }

        /// <summary>
        /// Unique Id to cater to the Data Service Key
        /// </summary>
        public DateTime Id { get; set; }

        /// <summary>
        /// The user name for which the logon was recorded
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The delivery group for which the session was launched
        /// </summary>
        public string DeliveryGroupName { get; set; }

        /// <summary>
        /// The VDA machine for which the session was launched
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// The date on which the logon occurred
        /// </summary>
        public DateTime? LogOnDate { get; set; }

        /// <summary>
        /// the total amount of time taken for the logon to complete
        /// </summary>
        public int? TotalLogOnDuration { get; set; }

        /// <summary>
        /// Brokering is a long while the other phase durations are int.
        /// </summary>
        public long? Brokering { get; set; }

        /// <summary>
        /// Each logon phase is nullable so a phase with no recorded value stays null rather than
        /// reading as a zero duration.
        /// </summary>
        public int? VMStart { get; set; }

        public int? HdxConnection { get; set; }

        public int? Authentication { get; set; }

        public int? Gpos { get; set; }

        public int? LogOnScripts { get; set; }

        public int? ProfileLoad { get; set; }

        public int? InteractiveSessions { get; set; }

        /// <summary>
        /// SessionKey is a Guid and is not the DataServiceKey; Id is.
        /// </summary>
        public Guid SessionKey { get; set; }
    }

    /// <summary>
    /// Keyed by Date, unlike the other shapes which take a constructor-set Id; callers must set
    /// Date themselves or every item keeps default(DateTime).
    /// </summary>
    [DataServiceKey("Date")]
    public class ResourceUtilizationTrendItem
    {
        public int ProcessorLoad { get; set; }

        public int MemoryUtilizationInPercentage { get; set; }
        public long MemoryUtilizationInBytes { get; set; }

        public int TotalSessionCount { get; set; }
        /// <summary>
        /// Date is the DataServiceKey, so two trend items with the same Date collide as the same
        /// entity in the feed.
        /// </summary>
        public DateTime Date { get; set; }
    }

    [DataServiceKey("Id")]
    public class UserApplicationUsage
    {
        public UserApplicationUsage()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }
        public string UserName { get; set; }

        // Total Application Instances is essentially the number of sessions
        // that the user launched the application in
        public int TotalApplicationInstances { get; set; }

        // Total Application Launches is essentially Sum of TotalApplicationInstances for 
        // an application across all session instances
        public int TotalApplicationLaunches { get; set; }

        /// <summary>
        /// Total amount of time space by all user application launches
        /// </summary>
        public double ApplicationUsageDurationInHours { get; set; }

        /// <summary>
        /// Applicaton usage duration / number of sessions in which the user launched the application
        /// </summary>
        public double AverageApplicationUsageInHours { get; set; }
    }

    [DataServiceKey("Id")]
    public class SpecificAppUsageTrendItems
    {
        public SpecificAppUsageTrendItems()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        /// <summary>
        /// Trend lists have no constructor default and stay null until assigned.
        /// </summary>
        public IList<TrendItem> PeakConcurrentApplicationInstances { get; set; }

        public IList<TrendItem> PeakDistinctUsers { get; set; }
    }

    /// <summary>
    /// Groups the session by applicationid and sessionkey
    /// </summary>
    public class GroupedApplicationInstance
    {
        /// <summary>
        /// The application for which the instance was launched
        /// </summary>
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// The session for which the application was launched
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// The number of times the application was launched in the current session
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// flag that indicates that the aggregater has processed the item once
        /// </summary>
        public bool Visited { get; set; }
    }



    /// <summary>
    /// GroupByDate is the key, so the feed holds at most one item per GroupByDate value.
    /// </summary>
    [DataServiceKey("GroupByDate")]
    public class GroupedLogOnDurationTrendItem
    {
        public GroupedLogOnDurationTrendItem()
        {
            // Breakdown starts as an empty collection so callers can add steps without a null
            // check; assigning null through the setter reverses that.
            Breakdown = new Collection<LogOnStepItem>();
        }
        public Collection<LogOnStepItem> Breakdown { get; set; }

        /// <summary>
        /// Nullable so a group with no value can be published as null instead of zero.
        /// </summary>
        public double? Value { get; set; }

        public int GroupByDate { get; set; }
    }

    /// <summary>
    /// RuleId is the key; it has no constructor default, so unset rules all share key 0.
    /// </summary>
    [DataServiceKey("RuleId")]
    public class EndpointConfig
    {
        public EndpointConfig()
        {
        }

        public int RuleId { get; set; }

        public DateTime ExecutionTime { get; set; }

        public Guid ApplicationId { get; set; }

        public string BrowserName { get; set; }

        public string PublishedName { get; set; }
        
    }

    /// <summary>
    /// The constructor leaves Id unset, so callers must assign a distinct Id before publishing.
    /// </summary>
    [DataServiceKey("Id")]
    public class UserDesktopUsage
    {
        public UserDesktopUsage()
        {
        }

        /// <summary>
        /// Unlike the other usage shapes this key is a string with no default, so it stays null
        /// until set and must be unique per user row.
        /// </summary>
        public string Id { get; set; }

        public string UserName { get; set; }

        // Total Desktop Instances is essentially the number of sessions
        // that the user launched the desktop in
        public int TotalDesktopInstances { get; set; }

        // Total Desktop Launches is essentially Sum of TotalDesktopInstances for 
        // a desktop across all session instances
        public int TotalDesktopLaunches { get; set; }

        /// <summary>
        /// Total amount of time space by all user desktop launches
        /// </summary>
        public double DesktopUsageDurationInHours { get; set; }

        /// <summary>
        /// Desktop usage duration / number of sessions in which the user launched the desktop
        /// </summary>
        public double AverageDesktopUsageInHours { get; set; }
    }

    /// <summary>
    /// Desktop counterpart of the user application summary, keyed by a constructor-set timestamp.
    /// </summary>
    [DataServiceKey("Id")]
    public class UserDesktopUsageSummary
    {
        public UserDesktopUsageSummary()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        public int UserDesktopUsageCount { get; set; }

        public int TotalDesktopInstances { get; set; }

        public int TotalDesktopLaunches { get; set; }
        /// <summary>
        /// Total amount of time space by all user desktop launches
        /// </summary>
        public double DesktopUsageDurationInHours { get; set; }

        /// <summary>
        /// Desktop usage duration / number of sessions in which the user launched the desktop
        /// </summary>
        public double AverageDesktopUsageInHours { get; set; }
    }
}
