using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository: BaseRepository
    {
        #region Trends
        
        /// <summary>
        /// Returns one row per requested category, plus a -1 total row when all types are
        /// requested. The results are built in memory, and AsQueryable only wraps the list, so
        /// later query operators run in memory and not in the database.
        /// </summary>
        public IQueryable<ConnectionFailureTrend> GetConnectionFailureTrendsByType(
            DateTime startDate, 
            DateTime? endDate,
            int intervalLength,
            Model.Enums.ConnectionFailureType connectionFailureType,
            IEnumerable<string> propertiesToLoad)
        {
            // validate start and end date
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // validate interval length only
            ValidationHelper.ValidateIntervalLength(intervalLength);

            // The start date is the lowest unit of time we query on: days, hour, or ten minute window position
            //offset the start date so we can join for the delta
            // Currently, start date = startDate - interval length in order to find the delta for the start date
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);

            // add the interval length to end date to add the overlapping buffer time to ensure that we retrieve the last element as well.
            // The query filters endDate using queryEndDate as "SummaryDate < queryEndDate" which can cause the last element to be missed, leading to inaccuracies
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // get granularity given start date and duration
            // The granularity defines which DB tab we should look at. Default is Day tab.
            var granularity = TrendHelper.GetGranularity(queryStartDate, DatabaseContext.VirtualSiteContext);

            // get the hour to query the db table on
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // validate the connection failure type
            ValidationHelper.ValidateEnum(typeof(Model.Enums.ConnectionFailureType), (int)connectionFailureType);

            // get count of each connection failure grouped by type
            // the problem: we're returning a list of failure counts by failure code. Some failure codes don't exist in the database, and therefore
            // are not returned. This leads to an uneven distribution
            // the solution: we'll want to join against the contents of every failure code. We join the results in memory.
            // filter on a list so we always get a row for every failure. Any results that don't exist in the database should be a zero

            // we create a list that represents the codes we'd like to query the DB on. If the enum isn't invalid, we query the DB with each enum value. 
            var codesToQuery = new List<int>(((Model.Enums.ConnectionFailureType[])Enum.GetValues(typeof(Model.Enums.ConnectionFailureType))).Cast<int>().ToList());

            // we don't want to query the DB with code 0
            codesToQuery.Remove(0);
            // A type of 0 keeps every non-zero category, while any other type keeps only itself.
            // When a single type is asked for, there is no -1 total row.
            codesToQuery = codesToQuery.Where(x => x == (int) connectionFailureType || connectionFailureType == 0).ToList();

            // query the DB and return the count of each failure we find. This doesn't include failure codes which don't exist.
            var delegatedFailureLogSummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries);
            // Rows are matched to a category through ConnectionFailureCategories, and counts are
            // summed per Category, not per raw FailureCode. Several failure codes can feed one
            // category. A code with no row in that table is dropped by the inner join.
            var failureCounts = from connectionFailure in delegatedFailureLogSummaries 
                // only select suitable failure codes
                join connectionCategory in DatabaseContext.ConnectionFailureCategories on connectionFailure.FailureCode equals connectionCategory.ConnectionFailureEnumValue
                                where connectionFailure.FailureCategory == 1 &&
                      connectionFailure.Granularity == granularity &&
                      (connectionFailure.SummaryDate >= queryStartDate && connectionFailure.SummaryDate < queryEndDate) &&
                      (connectionFailure.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay) &&
                      //For the failures that are higher category
                      codesToQuery.Contains(connectionCategory.Category)
                group connectionFailure by connectionCategory.Category
                into failureCount
                select new
                {
                    // The key is a category value. The in-memory join below matches it against
                    // codesToQuery as if it were a ConnectionFailureType value.
                    ConnectionFailureCode = failureCount.Key,
                    TotalFailureCount = failureCount.Sum(x => x.FailureCount)
                };

            // materialize expression
            var failureCountsList = failureCounts.ToList();

            // check what connection failure codes we returned. if all values in codesToQuery aren't in failureTypes, add in the missing values
            var failureTypesGrouped = from failureCode in codesToQuery
                                      join codesWithData in failureCountsList 
                                      on failureCode equals codesWithData.ConnectionFailureCode into a
                                      select new
                                      {
                                          failureCode = failureCode,
                                          codesWithData = a
                                      };

            // The result still contains a sequence, so the later from-from flattening sees one
            // element per code.
            var failureTypes = from a in failureTypesGrouped
                select new
                {
                    failureCode = a.failureCode,
                    codesWithData = a.codesWithData.DefaultIfEmpty()
                };

            // DefaultIfEmpty yields a single null for codes without data, so each requested code
            // produces exactly one row, and the null becomes a zero count. Every row is stamped
            // with queryEndDate, which includes the added interval buffer, rather than with the
            // caller's end date.
            var failureType = from a in failureTypes
                              from failureJoined in a.codesWithData
                              select new ConnectionFailureTrend()
                              {
                                  TotalFailureCount = failureJoined == null ? 0 : failureJoined.TotalFailureCount,
                                  ConnectionFailureCode = a.failureCode,
                                  TotalFailureDate = queryEndDate
                              };

            // materialize failure type
            var failureTypesList = failureType.ToList();

            // If the user wants to see all failures, add their totals up into a new failure code of -1.
            if (connectionFailureType == 0)
            {
                failureTypesList.Add(new ConnectionFailureTrend()
                {
                    ConnectionFailureCode = -1,
                    TotalFailureCount = failureType.Sum(x => x.TotalFailureCount),
                    TotalFailureDate = queryEndDate
                });
            }

            // query for failure trend
            if (propertiesToLoad.Contains("FailureTrend"))
            {
                // validate that there are not too many intervals
                ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

                // get all trend data
                var failureTrendData = LoadTrendData(codesToQuery, queryStartDate, queryEndDate, intervalLength);

                // The -1 total row is also in this list. Its trend is requested with a code that
                // is not a member of the enum.
                foreach (var failureType2 in failureTypesList)
                {
                    failureType2.FailureTrend = GetConnectionFailureTrendByType(failureTrendData, startDate, endDate, intervalLength, (Model.Enums.ConnectionFailureType)failureType2.ConnectionFailureCode).ToList();
                }
            }

            // When -1 is among the codes, the cast yields a value outside the enum. What the
            // breakdown call does with it is decided inside that call.
            if (propertiesToLoad.Contains("DesktopGroupBreakdown"))
            {
                foreach (var failureType3 in failureTypesList)
                {
                    failureType3.DesktopGroupBreakdown = GetConnectionFailureDesktopGroupBreakdown(queryStartDate, queryEndDate, (Model.Enums.ConnectionFailureType)failureType3.ConnectionFailureCode).ToList();
                }
            }
            // Each item is a fully materialized object with any requested trend and breakdown
            // already attached.
            return failureTypesList.AsQueryable();
        }


        /// <summary>
        /// Load trend data for connection failures, paired with their failure category
        /// </summary>
        private IList<KeyValuePair<Model.V1.FailureLogSummary, int>> LoadTrendData(List<int> types, DateTime startDate, DateTime endDate, int intervalLength)
        {

            // Here the granularity comes from the interval length alone, while the totals query
            // above derives it from the query start date and the site context. The two can select
            // different summary tables.
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // startDate here is already the offset query start date, not the caller's start date
            // as used for the totals.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var delegatedFailureLogSummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries);
            var failureTrends = from failureLog in delegatedFailureLogSummaries
                join connectionCategory in DatabaseContext.ConnectionFailureCategories on failureLog.FailureCode equals connectionCategory.ConnectionFailureEnumValue
                                where failureLog.FailureCategory == 1 &&
                      failureLog.Granularity == granularity &&
                      (failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay) &&
                      (failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate) &&
                      //For the failures that are higher category
                      types.Contains(connectionCategory.Category)
                select new
                {
                    // The whole summary entity is kept so that the per-interval trend can read its
                    // date and count later.
                    failureLog,
                    category = connectionCategory.Category
                };
            // The rows are materialized before the pairs are built, because the KeyValuePair
            // constructor cannot be translated into the database query.
            return failureTrends.ToList().Select(fl => new KeyValuePair<Model.V1.FailureLogSummary, int>(fl.failureLog, fl.category)).ToList();
        }
        #endregion
    }
}
