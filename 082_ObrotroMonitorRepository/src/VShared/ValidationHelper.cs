/*
 * Static guards used before queries run. Enum values are bounds-checked, and trend requests are
 * limited by interval length, date order and a configured maximum number of data points.
 * Connection strings have double-quoted values that contain spaces rewritten with single quotes.
 */
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Fma.Sdk.ServiceCommon;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace Obrotro.Monitor.Repository.VShared
{
    public static class ValidationHelper
    {
        public static void ValidateEnum(Type enumType, int enumValue)
        {
            var enums = Enum.GetValues(enumType);
            // Compares only against the first and last entries of Enum.GetValues. For members
            // {1,2,5}, 4 passes, 7 throws ArgumentOutOfRangeException named after the type, and 0
            // always passes.
            if ((enumValue < (int)enums.GetValue(0)) ||
                (enumValue > (int)enums.GetValue(enums.GetLength(0) - 1)))
            {
                if (enumValue != 0)
                    throw new ArgumentOutOfRangeException(enumType.Name);
            }
        }

        public static void ValidateEnum(Type enumType, int? enumValue)
        {
            var enums = Enum.GetValues(enumType);
            // Null compares false against both bounds and is also excluded by HasValue, so null
            // and 0 both pass.
            if ((enumValue < (int)enums.GetValue(0)) ||
                (enumValue > (int)enums.GetValue(enums.GetLength(0) - 1)))
            {
                if ((enumValue != 0) && enumValue.HasValue)
                    throw new ArgumentOutOfRangeException(enumType.Name);
            }
        }

        public static void ValidateEnum(Type enumType, IList<int> enumValues)
        {
            var enums = Enum.GetValues(enumType);
            // Applies the same rule to each value and throws at the first out-of-range non-zero
            // one.
            foreach (int enumValue in enumValues)
            {
                if ((enumValue < (int)enums.GetValue(0)) ||
                (enumValue > (int)enums.GetValue(enums.GetLength(0) - 1)))
                {
                    if (enumValue != 0)
                        throw new ArgumentOutOfRangeException(enumType.Name);
                }
            }
        }

        public static void ValidateIntervalLength(int intervalLength)
        {
            // Zero is rejected too, which keeps ValidateNumberOfIntervals from dividing by zero
            // when this check runs first.
            if (intervalLength <= 0)
                throw new ArgumentOutOfRangeException("intervalLength");
        }

        public static void ValidateNumberOfIntervals(DateTime startDate, DateTime? endDate, int intervalLength, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // An open-ended range runs to the current UTC time.
            if (!endDate.HasValue)
                endDate = DateTime.UtcNow;
            // The cast truncates the minutes before the integer division. For example, 119 minutes
            // with 60-minute intervals gives 1.
            var numOfIntervalsToReturn = (int)(endDate.Value - startDate).TotalMinutes / intervalLength;
            // The limit comes from the virtual-site context only when
            // VirtualSiteManager.Initialized is true, and from the global configuration otherwise.
            // In that second case the context is never read.
            var maxDataPointsToReturn = VirtualSiteManager.Initialized ? virtualSiteContext.MonitorSystemConfiguration.MaximumDataPointsToReturn : MonitorSystemConfiguration.GetInstance().MaximumDataPointsToReturn;
            if (numOfIntervalsToReturn > maxDataPointsToReturn)
                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Too many data points requested [{1}] for the trend operation. You can request a maximum of {0} data points.", maxDataPointsToReturn, numOfIntervalsToReturn));
        }

        public static void ValidateStartEndDates(DateTime startDate, DateTime? endDate)
        {
            // Equal dates pass, and a missing end date skips the check.
            if (endDate.HasValue && (startDate > endDate.Value))
                throw new ArgumentException("InvalidDates");
        }

        public static string ReplaceConnStrValuesWithSingleQuotes(string connString)
        {
            // Parsing throws on malformed input and supplies the unquoted DataSource and
            // InitialCatalog values to search for.
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connString);
            if (sqlConnectionStringBuilder.DataSource.Contains(" "))
            {
                // Only a value wrapped in double quotes in the raw text is replaced: Data
                // Source="my server" becomes Data Source='my server'. Unquoted values are left as
                // they are.
                var doubleQuotesDataSource = new StringBuilder().Append("\"").Append(sqlConnectionStringBuilder.DataSource).Append("\"");
                var singleQuotesDataSource = new StringBuilder().Append("'").Append(sqlConnectionStringBuilder.DataSource).Append("'");
                connString = connString.Replace(doubleQuotesDataSource.ToString(), singleQuotesDataSource.ToString());
            }
            if (sqlConnectionStringBuilder.InitialCatalog.Contains(" "))
            {
                var doubleQuotesInitialCatalog = new StringBuilder().Append("\"").Append(sqlConnectionStringBuilder.InitialCatalog).Append("\"");
                var singleQuotesInitialCatalog = new StringBuilder().Append("'").Append(sqlConnectionStringBuilder.InitialCatalog).Append("'");
                connString = connString.Replace(doubleQuotesInitialCatalog.ToString(), singleQuotesInitialCatalog.ToString());
            }
            return connString;
        }
    }
}
