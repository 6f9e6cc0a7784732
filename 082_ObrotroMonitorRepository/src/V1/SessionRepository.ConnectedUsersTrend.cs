/*
 * Builds a trend of how many distinct users had active sessions in each time interval, as part of
 * SessionRepository. After the inputs are validated, the window is widened through TrendHelper,
 * and matching sessions are loaded in a single database query. The sessions are then bucketed in
 * memory by interval start, and distinct user ids are counted per bucket. The counts go to
 * TrendHelper.GroupByTimeline for the final timeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// An empty machineSids, desktopGroups or sessionSupportFilter collection turns that filter
        /// off.
        /// </summary>
        public IQueryable<TrendItem> GetConnectedUsersTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, Collection <string> machineSids, Collection<SessionSupportCode> sessionSupportFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            //Expand the range of time we are looking to include sessions that cross the boundaries of the period
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            //Pull out the distinct users who have been connected to sessions in the given time period

            //Operator Access Control
            var sessionSupportFilterInteger = new Collection<int>(sessionSupportFilter.Cast<int>().ToList());

            // A session matches if it started before the widened end and is still open (EndDate
            // null) or ended at or after the widened start. The support codes were cast to ints so
            // Contains compares against the integer SessionSupport column.
            var query = (from sess in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                         where sess.StartDate < queryEndDate && (sess.EndDate == null || sess.EndDate.Value >= queryStartDate)
                                && (machineSids.Count == 0 || (machineSids.Contains(sess.Machine.Sid)))
                                && (sess.Machine.DesktopGroup != null)
                                && (desktopGroups.Count == 0 || desktopGroups.Contains(sess.Machine.DesktopGroup.Id))
                                && (sessionSupportFilterInteger.Count == 0 || sessionSupportFilterInteger.Contains(sess.Machine.DesktopGroup.SessionSupport))
                                && (sess.User != null)
                                && ( sess.LifecycleState == (int)SessionLifecycleState.Active)
                         select new
                         {
                             sess.StartDate,
                             sess.EndDate,
                             sess.SessionKey,
                             UserId = sess.User.Id
                         });

            // Runs the query once; all interval bucketing below works on this in-memory list.
            var sessions = query.ToList();
            // Now group the users by time interval in memory
            var timeStamps = new List<DateTime>();
            // Steps from queryStartDate by intervalLength minutes, including queryEndDate. For
            // example, 10:00 to 11:00 with 30 gives 10:00, 10:30 and 11:00.
            for (var time = queryStartDate; time <= queryEndDate; time = time.AddMinutes(intervalLength))
            {
                timeStamps.Add(time);
            }

            // A session counts toward an interval if it starts before the interval ends and ends
            // after it starts. A 10:10–10:40 session therefore lands in both the 10:00 and 10:30
            // buckets. Distinct counts a user with overlapping sessions once, and intervals with
            // no sessions produce no item.
            List<TrendItem> usersByTime =
                (from time in timeStamps
                 from sess in sessions
                 where sess.StartDate < time.AddMinutes(intervalLength) && (sess.EndDate == null || sess.EndDate > time)
                 select new { time, sess })
                .GroupBy(a => a.time, a => a.sess)
                .Select(timeGroup => new TrendItem
                {
                    Date = timeGroup.Key, 
                    Value = timeGroup.Select(s => s.UserId).Distinct().Count()
                })
                .ToList();

            // Receives the requested, unwidened dates together with buckets computed over the
            // widened range.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, usersByTime, false, DatabaseContext.TaskLogs, null);
        }
    }
}
