// Stand-in for the WMI query classes of System.Management: the text of a WQL query.
namespace System.Management
{
    public abstract class ManagementQuery
    {
        public virtual string QueryString { get; set; }
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery()
        {
        }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query) : base(query)
        {
        }
    }

    public class SelectQuery : WqlObjectQuery
    {
        /// <summary>Takes a whole query, or a class name that stands for "select * from" that class.</summary>
        public SelectQuery(string queryOrClassName)
            : base(queryOrClassName.TrimStart().StartsWith("select ", StringComparison.OrdinalIgnoreCase)
                ? queryOrClassName : "select * from " + queryOrClassName)
        {
        }
    }

    public class EventQuery : ManagementQuery
    {
        public EventQuery()
        {
        }

        public EventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery()
        {
        }

        public WqlEventQuery(string query) : base(query)
        {
        }

        public string EventClassName { get; set; }

        public TimeSpan WithinInterval { get; set; }

        public string Condition { get; set; }

        /// <summary>The text given, else the query built from EventClassName, WithinInterval and Condition.</summary>
        public override string QueryString
        {
            get
            {
                return base.QueryString ?? "select * from " + EventClassName
                       + (WithinInterval > TimeSpan.Zero ? " within " + WithinInterval.TotalSeconds : "")
                       + (string.IsNullOrEmpty(Condition) ? "" : " where " + Condition);
            }
            set { base.QueryString = value; }
        }
    }
}
