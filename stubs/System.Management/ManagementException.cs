// Stand-in for System.Management.ManagementException, ManagementStatus (WMI's own error codes) and
// ManagementDateTimeConverter (the CIM DMTF date format).
using System.Globalization;

namespace System.Management
{
    /// <summary>
    /// Only a few of WMI's status codes are listed, far fewer than the public enum has; the
    /// exception carries one as ErrorCode and HResult, and the converter maps DateTime to and from
    /// the 25-character DMTF form.
    /// </summary>
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        NotSupported = unchecked((int)0x8004100C),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus status, Exception inner = null)
            : base(Text(status) + (inner != null ? ": " + inner.Message : ""), inner)
        {
            ErrorCode = status;
            HResult = (int)status;
        }

        public ManagementStatus ErrorCode { get; }

        static string Text(ManagementStatus status)
        {
            switch (status)
            {
                case ManagementStatus.Failed: return "Generic failure";
                case ManagementStatus.NotFound: return "Not found";
                case ManagementStatus.InvalidParameter: return "Invalid parameter";
                case ManagementStatus.NotSupported: return "Not supported";
                case ManagementStatus.InvalidNamespace: return "Invalid namespace";
                case ManagementStatus.InvalidClass: return "Invalid class";
                case ManagementStatus.InvalidQuery: return "Invalid query";
                case ManagementStatus.InvalidMethod: return "Invalid method";
                default: return status.ToString();
            }
        }
    }

    public sealed class ManagementDateTimeConverter
    {
        ManagementDateTimeConverter()
        {
        }

        /// <summary>yyyymmddHHMMSS.mmmmmm+UUU (UUU: minutes from UTC) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            // Fields filled with asterisks, which WMI uses for unspecified parts, make ParseExact
            // throw here.
            if (dmtfDate == null || dmtfDate.Length != 25)
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            var time = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(dmtfDate.Substring(15, 6), CultureInfo.InvariantCulture) * 10);
            var offset = int.Parse(dmtfDate.Substring(22, 3), CultureInfo.InvariantCulture) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            var offset = date.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
            var minutes = (int)offset.TotalMinutes;
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "."
                   + (date.Ticks % TimeSpan.TicksPerSecond / 10).ToString("D6", CultureInfo.InvariantCulture)
                   + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("D3", CultureInfo.InvariantCulture);
        }
    }
}
