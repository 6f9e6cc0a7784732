namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Collections.Generic;
    using NumericLogOnBreakdownType = Obrotro.Monitor.Model.Enums.LogOnBreakdownType;
    using NumericLogOnStep = Obrotro.Monitor.Model.Enums.LogOnStep;

    /// <summary>
    /// data transfer object class representing connection detail.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("SessionKey")]
    public class ConnectionDetail
    {
        /// <summary>
        /// constructor - default
        /// </summary>
        public ConnectionDetail()
        {
            // The default session key is the empty GUID, so every new instance shares one key
            // value until SessionKey is set.
            this.SessionKey = default(Guid);
        }

        /// <summary>
        /// gets or sets the session key
        /// </summary>
        public Guid SessionKey
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the client IP
        /// </summary>
        public string ClientIP
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the connection date time
        /// </summary>
        public DateTime? ConnectionDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the value if connection failed
        /// </summary>
        public bool Failed
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the connection failure code.
        /// </summary>
        public int ConnectionFailureCode
        {
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing a grouped trend item.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("GroupByDate")]
    public class GroupedTrendItem
    {
        /// <summary>
        /// Initializes a new instance of the GroupedTrendItem class - default.
        /// </summary>
        public GroupedTrendItem()
        {
            // Null means no value was recorded for this group, which is distinct from a recorded
            // value of zero.
            Value = default(double?);
        }

        /// <summary>
        /// gets or sets the value
        /// </summary>
        public double? Value
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the Day since Jan 1, 1970
        /// </summary>
        public int GroupByDate
        {
            // Whole days counted from Jan 1, 1970, so GroupByDate 1 is Jan 2, 1970 and 365 is Jan
            // 1, 1971; it is also the data service key, so each item in one result needs a
            // distinct day.
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing logon duration trend data.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("Date")]
    public class LogOnDurationTrendItem
    {
        /// <summary>
        /// Initializes a new instance of the LogOnDurationTrendItem class - default.
        /// </summary>
        public LogOnDurationTrendItem()
        {
            // DateTime.MinValue marks a date that has not been set; Date is the data service key,
            // so items left at this value share one key.
            this.Date = DateTime.MinValue;
        }

        /// <summary>
        /// gets or sets the breakdown collection.
        /// </summary>
        public System.Collections.ObjectModel.Collection<LogOnStepItem> Breakdown
        {
            // Breakdown is never created by the constructor and stays null until a caller assigns
            // it.
            get;
            set;
        }

        /// <summary>
        /// gets or sets the duration
        /// </summary>
        public double? Duration
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the date.
        /// </summary>
        public DateTime Date
        {
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing load index trend.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("LoadIndexType")]
    public class LoadIndexTrend
    {
        /// <summary>
        /// base (encapsulated) type for LoadIndexType.
        /// </summary>
        private VShared.LoadIndexType loadIndexType;

        /// <summary>
        /// Initializes a new instance of the LoadIndexTrend class - default.
        /// </summary>
        public LoadIndexTrend()
        {
            // A new trend reports the effective load index unless LoadIndexType is set.
            this.loadIndexType = VShared.LoadIndexType.EffectiveLoadIndex;
        }

        /// <summary>
        /// gets or sets the load index type.
        /// </summary>
        public int LoadIndexType
        {
            get
            {
                // The enum travels as its integer value so the data service exposes a plain int
                // key.
                return (int)this.loadIndexType;
            }

            set
            {
                // The cast never checks its input, so an int with no matching enum member is
                // stored and returned unchanged.
                this.loadIndexType = (VShared.LoadIndexType)value;
            }
        }

        /// <summary>
        /// gets or sets the value collection.
        /// </summary>
        public IList<TrendItem> Trend
        {
            // Trend is never created by the constructor and stays null until a caller assigns it.
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing name & value pair.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("Name")]
    public class NameValuePair
    {
        /// <summary>
        /// Initializes a new instance of the NameValuePair class - default.
        /// </summary>
        public NameValuePair()
        {
            // Value holds a count and starts at zero; Name is the data service key, so names in
            // one result must differ.
            this.Value = 0;
        }

        /// <summary>
        /// gets or sets the value (count).
        /// </summary>
        public int Value
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing load index data.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("Date")]
    public class LoadIndexTrendItem
    {
        /// <summary>
        /// Initializes a new instance of the LoadIndexTrendItem class - default.
        /// </summary>
        public LoadIndexTrendItem()
        {
            // Null means no effective load index for this date, which is distinct from a load of
            // zero.
            this.EffectiveLoadIndex = default(int?);
        }

        /// <summary>
        /// gets or sets the breakdown collection.
        /// </summary>
        public System.Collections.ObjectModel.Collection<VShared.KeyValuePair> Breakdown
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the effective load index.
        /// </summary>
        public int? EffectiveLoadIndex
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the date.
        /// </summary>
        public DateTime Date
        {
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing session summary
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("Id")]
    public class SessionSummary
    {
        /// <summary>
        /// Initializes a new instance of the SessionSummary class - default.
        /// </summary>
        public SessionSummary()
        {
            // Averages start at zero and peak and unique counts at their int default of zero until
            // set.
            this.AverageSessionCount = default(double);
        }

        /// <summary>
        /// gets or sets the desktop group (where sessions are launched).
        /// </summary>
        public DesktopGroupDataTransfer DesktopGroup
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the average session count.
        /// </summary>
        public double AverageSessionCount
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the average user count.
        /// </summary>
        public double AverageUserCount
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the peak user count.
        /// </summary>
        public int PeakUserCount
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the unique user count.
        /// </summary>
        public int UniqueUserCount
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the average hours per day.
        /// </summary>
        public double AverageHoursPerDay
        {
            get;
            set;
        }

        /// <summary>
        /// gets the id (desktop group id).
        /// </summary>
        public Guid Id
        {
            get
            {
                // Id reads through DesktopGroup, so reading it before DesktopGroup is assigned
                // throws a NullReferenceException, and the data service reads this key.
                return this.DesktopGroup.Id;
            }
        }
    }

    /// <summary>
    /// data transfer object class representing a virtual desktop group
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("Id")]
    public class DesktopGroupDataTransfer
    {
        /// <summary>
        /// Initializes a new instance of the DesktopGroupDataTransfer class - default.
        /// </summary>
        public DesktopGroupDataTransfer()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DesktopGroupDataTransfer class based on the input virtual model.
        /// </summary>
        /// <param name="desktopGroup">the desktop group</param>
        public DesktopGroupDataTransfer(Model.DesktopGroup desktopGroup)
        {
            // Only the id and name are copied; desktopGroup must not be null or this line throws.
            this.Id = desktopGroup.Id;
            this.Name = desktopGroup.Name;
        }

        /// <summary>
        /// gets or sets the desktop group id (primary key for GUID).
        /// </summary>
        public Guid Id
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the desktop group name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        public int DeliveryType { get; set; }

        public bool IsRemotePC { get; set; }

        public bool IsEnrollmentRequired { get; set; }

        public bool UserFilterEnabled { get; set; }

        public bool DataCollectionEnabled { get; set; }

        public bool MetadataCollectionEnabled { get; set; }
    }

    /// <summary>
    /// Hotfix retry data
    /// </summary>
    /// <typeparam name="T">type parameter</typeparam>
    internal class HotfixRetryData<T>
    {
        /// <summary>
        /// Initializes a new instance of the HotfixRetryData class.
        /// </summary>
        public HotfixRetryData()
        {
            // A new entry has made no retry attempts and starts with an empty list, so callers can
            // add to HashkeyList without a null check.
            this.RetryAttempt = 0;

            this.HashkeyList = new List<T>();
        }

        /// <summary>
        /// gets or sets the retry attempt.
        /// </summary>
        /// <value>the retry attempt.</value>
        public int RetryAttempt
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the hash key list.
        /// </summary>
        /// <value>the hash key list.</value>
        public List<T> HashkeyList
        {
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing logon break down.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("BreakdownType")]
    public class LogOnBreakdown
    {
        /// <summary>
        /// Initializes a new instance of the LogOnBreakdown class - default.
        /// </summary>
        public LogOnBreakdown()
        {
            // Starts at the integer value of the default NumericLogOnBreakdownType member.
            this.BreakdownType = (int)default(NumericLogOnBreakdownType);
        }

        /// <summary>
        /// gets or sets the value collection.
        /// </summary>
        public IList<LogOnStepItem> LogOnStepItems
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the breakdown type.
        /// </summary>
        public int BreakdownType
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the logon date.
        /// </summary>
        public DateTime? LogOnDate
        {
            get;
            set;
        }
    }

    /// <summary>
    /// data transfer object class representing logon step item.
    /// </summary>
    [System.Data.Services.Common.DataServiceKeyAttribute("LogOnStep")]
    public class LogOnStepItem
    {
        /// <summary>
        /// Initializes a new instance of the LogOnStepItem class - default.
        /// </summary>
        public LogOnStepItem()
        {
            // Starts at the integer value of the default NumericLogOnStep member.
            this.LogOnStep = (int)default(NumericLogOnStep);
        }

        /// <summary>
        /// gets or sets the logon step.
        /// </summary>
        public int LogOnStep
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets the duration
        /// </summary>
        public double? Duration
        {
            get;
            set;
        }
    }
}
