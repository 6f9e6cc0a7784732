namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Entity;
    using System.Linq;

    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Repository.Helpers;
    using System.Linq.Expressions;
    using System.Linq.Dynamic.Core;
    using Obrotro.Monitor.Repository.VShared;
    using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;

    /// <summary>
    /// Session repository - this class implements all queries on the Session table.
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
        #region Methods

        /// <summary>
        /// Gets the list of historical sessions that overlap the given date range.
        /// Returns all undeleted session records that have session start time within the given date range.
        /// </summary>
        /// <param name="startDate">Start date of the date range.</param>
        /// <param name="endDate">End date of the date range.</param>
        /// <param name="userSid">user sid for which sessions needs to be fetched</param>
        /// <param name="desktopGroupUid">desktop group uid for which sessions needs to be fetched</param>
        /// <returns>The IQueryable of SessionDetails</returns>
        public IQueryable<SessionDetails> GetHistoricalSessionsCommon(DateTime startDate, DateTime? endDate, Collection<string> userSid, Collection<Guid> desktopGroupUid)
        {
            // Bad ranges are rejected before any query is built. A null endDate means the range
            // has no upper bound.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // The delegated admin filter is applied first, so every other filter only narrows the
            // sessions this admin may see.
            var filteredQuery = DelegatedAdminHelper.Filter(this._delegatedAdminUser, DatabaseContext.Sessions);
            // Only Pending, Active and Complete sessions are kept. Any other lifecycle state is
            // left out.
            var query = filteredQuery.Where(session => session.LifecycleState == (int)SessionLifecycleState.Pending
                                                       || session.LifecycleState == (int)SessionLifecycleState.Active
                                                       || session.LifecycleState == (int)SessionLifecycleState.Complete);

            // get sessions that are not completed before the session date range
            query = query.Where(session => session.EndDate == null || session.EndDate >= startDate);

            // get sessions that start before the end of the session date range
            if (endDate.HasValue)
            {
                query = query.Where(session => session.StartDate <= endDate.Value);
            }

            // filter sessions for specific user sids if provided in the input
            if (userSid.Any())
            {
                // A single SID is first copied to a local and compared by equality, which avoids
                // building an IN list for a single value.
                if (userSid.Count == 1)
                {
                    // A local copy is used because the indexer on the collection cannot be turned
                    // into SQL.
                    string tempUserSid = userSid[0];
                    query = query.Where(session => session.User.Sid == tempUserSid);
                }
                else
                {
                    // Contains on the collection becomes an IN list in SQL. Only the non-empty
                    // case reaches here.
                    query = query.Where(session => userSid.Contains(session.User.Sid));
                }
            }

            // filter sessions for specific desktopGroup uids if provided in the input
            if (desktopGroupUid.Any())
            {
                if (desktopGroupUid.Count == 1)
                {
                    // A local copy is used because the indexer on the collection cannot be turned
                    // into SQL.
                    Guid tempDesktopGroupid = desktopGroupUid[0];
                    query = query.Where(session => session.Machine.DesktopGroup.Id == tempDesktopGroupid);
                }
                else
                {
                    query = query.Where(session => desktopGroupUid.Contains(session.Machine.DesktopGroup.Id));
                }
            }

            return from session in query

                    // join with machines for desktop group information
                    join machine in DatabaseContext.Machines on session.MachineId equals machine.Id

                    // join with user for username
                    join user in DatabaseContext.Users on session.UserId equals user.Id

                    select new SessionDetails
                    {
                        // Inner joins: a session whose machine or user row is missing is left out
                        // of the result.
                        UserName = user.UserName,
                        MachineName = machine.Name,
                        DeliveryGroupName = machine.DesktopGroup.Name,
                        SessionStart = session.StartDate,
                        SessionEnd = session.EndDate,
                        SessionKey = session.SessionKey
                    };
        }

        /// <summary>
        /// Gets the list of historical sessions with the session start and session end within the given date range
        /// Returns all undeleted session records that have session start time within the given date range.
        /// </summary>
        /// <param name="startDate">Start date of the date range.</param>
        /// <param name="endDate">End date of the date range.</param>
        /// <param name="userSid">user sid for which sessions needs to be fetched</param>
        /// <param name="desktopGroupUid">desktop group uid for which sessions needs to be fetched</param>
        /// <param name="sortField">Sort attribute.</param>
        /// <param name="sortOrder">Sort Order - Ascending or Descending</param>
        /// <param name="offset">For paging, start row from where the records needs to be fetched</param>
        /// <param name="count">count of records to be fetched</param>
        /// <returns>The IQueryable of SessionDetails</returns>
        public IQueryable<SessionDetails> GetHistoricalSessions(DateTime startDate, DateTime? endDate, Collection<string> userSid, Collection<Guid> desktopGroupUid, SessionDetailsSortBy sortField, SortOrderType sortOrder, int offset, int count)
        {
            var query = this.GetHistoricalSessionsCommon(startDate, endDate, userSid, desktopGroupUid);

            // Unknown is mapped to Asc because the dynamic sort string would not parse with it.
            if (sortOrder == SortOrderType.Unknown)
            {
                sortOrder = SortOrderType.Asc;
            }

            // System.Linq.Dynamic reads this string, for example "SessionStart Desc". It only
            // works while each SessionDetailsSortBy name other than Unknown matches a
            // SessionDetails property and the SortOrderType names parse as a direction.
            string orderBy = sortField.ToString() + " " + sortOrder.ToString();
            if (sortField != SessionDetailsSortBy.Unknown)
            {
                query = query.OrderBy(orderBy);
            }
            else
            {
                // If there is no sort field, SessionKey still gives a fixed order so the Skip/Take
                // pages stay the same.
                query = query.OrderBy(s => s.SessionKey);
            }
            // Skip and Take get lambdas so Entity Framework sends offset and count as query
            // parameters instead of inlining the numbers. A Skip needs the OrderBy before it, so
            // the sort steps have to come first.
            query = query.Skip(() => offset).Take(() => count);
           
            // ToList runs the query here and the results are read into memory. Callers get a page
            // that is already loaded, and composing on the returned IQueryable does not go back to
            // the database.
            return query.ToList().AsQueryable();
        }

        /// <summary>
        /// Gets the list of historical sessions with the session start and session end within the given date range,
        /// along with the count of times each session was autoreconnected within that range.
        /// </summary>
        /// <param name="startDate">Start date of the date range.</param>
        /// <param name="endDate">End date of the date range.</param>
        /// <param name="userSid">user sid for which sessions needs to be fetched</param>
        /// <param name="desktopGroupUid">desktop group uid for which sessions needs to be fetched</param>
        /// <param name="sortField">Sort attribute.</param>
        /// <param name="sortOrder">Sort Order - Ascending or Descending</param>
        /// <param name="offset">For paging, start row from where the records needs to be fetched</param>
        /// <param name="count">count of records to be fetched</param>
        /// <returns>The IQueryable of SessionDetailsV2</returns>        
        public IQueryable<SessionDetailsV2> GetHistoricalSessionsV2(DateTime startDate, DateTime? endDate, Collection<string> userSid, Collection<Guid> desktopGroupUid, SessionDetailsSortBy sortField, SortOrderType sortOrder, int offset, int count)
        {
            var query = this.GetHistoricalSessionsCommon(startDate, endDate, userSid, desktopGroupUid);

            // Reconnects are counted only when their timestamp lies in the requested range, not
            // over the whole life of the session. A session that started before startDate counts
            // only the events on or after startDate.
            var autoReconnect = DatabaseContext.SessionAutoReconnects.Where(sr => sr.EventTimestamp >= startDate);
            if (endDate.HasValue)
            {
                autoReconnect = autoReconnect.Where(sr => sr.EventTimestamp <= endDate.Value);
            }
            // Grouping by SessionKey leaves at most one row per session, so the left join below
            // never duplicates a session.
            var grp = autoReconnect.GroupBy(reconnect => reconnect.SessionKey);
            var groupedResults = grp.Select(result => new
            {
                SessionKey = result.Key,
                ReconnectCount = result.Count()
            });
            // Left join: a session with no reconnect event in the range gives res == null, and its
            // count is reported as 0 instead of the session being dropped.
            IQueryable<SessionDetailsV2> results = from session in query
                                                   join reconnects in groupedResults
                                                   on session.SessionKey equals reconnects.SessionKey into partialresults
                                                   from res in partialresults.DefaultIfEmpty()
                                                   select new SessionDetailsV2()
                                                   {
                                                       UserName = session.UserName,
                                                       MachineName = session.MachineName,
                                                       DeliveryGroupName = session.DeliveryGroupName,
                                                       SessionStart = session.SessionStart,
                                                       SessionEnd = session.SessionEnd,
                                                       SessionKey = session.SessionKey,
                                                       SessionAutoReconnectCount = res == null ? 0 : res.ReconnectCount
                                                   };
            
            // Unknown is mapped to Asc so the dynamic sort string parses.
            if (sortOrder == SortOrderType.Unknown)
            {
                sortOrder = SortOrderType.Asc;
            }

            // Here the names must match SessionDetailsV2 properties, such as
            // SessionAutoReconnectCount.
            string orderBy = sortField.ToString() + " " + sortOrder.ToString();
            if (sortField != SessionDetailsSortBy.Unknown)
            {
                results = results.OrderBy(orderBy);
            }
            else
            {
                results = results.OrderBy(s => s.SessionKey);
            }
            // Lambda Skip/Take keep offset and count as parameters. Paging is applied after the
            // left join, so sessions with no reconnects still count toward the page.
            results = results.Skip(() => offset).Take(() => count);

            // The query runs now and the caller gets an in-memory page.
            return results.ToList().AsQueryable();
        }

        #endregion
    }
}
