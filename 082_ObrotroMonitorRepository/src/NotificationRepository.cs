using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Repository.VShared;
using System.Data.Entity;
using System.Linq.Dynamic.Core;

namespace Obrotro.Monitor.Repository
{
    public partial class NotificationRepository : BaseRepository
    {
        /// <summary>
        ///  This is the user which will be used for performing administrative validations.
        /// </summary>
        private IUserObjects _delegatedAdminUser;

        /// <summary>
        /// This flag defines whether Central Alerts functionality is enabled or not.
        /// </summary>
        private bool _isAlertsMonitorDataEnabled;

        /// <summary>
        /// This constructor is used for OData requests.
        /// Data is validated in CentralAlertsInterceptor, so no need to validate in repository class.
        /// </summary>
        public NotificationRepository(DatabaseContext dbContext) : base(dbContext)
        {
             
        }

        /// <summary>
        /// This constructor is used for non-OData requests.
        /// No validation is performed, so needs to be validated in repository class.
        /// </summary>
        public NotificationRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser, bool isAlertsMonitorDataEnabled) : base(dbContext)
        {
            // Only this constructor sets the delegated admin user and the alerts flag; the OData
            // constructor leaves the flag false, so every method below returns its disabled result
            // for such an instance.
            _delegatedAdminUser = delegatedAdminUser;
            _isAlertsMonitorDataEnabled = isAlertsMonitorDataEnabled;
        }


        /// <summary>
        /// This method returns list of notifications based on parameters passed.
        /// </summary>
        /// <param name="notificationStates">Notification states</param>
        /// <param name="notificationPriorities">notification priorities</param>
        /// <param name="notificationSourceType">notification events types</param>
        /// <param name="sourceId">notification source id</param>
        /// <param name="notificationCategories">notification categories</param>
        /// <param name="startDate">notification start date</param>
        /// <param name="endDate">notification end date</param>
        /// <param name="sortFilter">sorting id properties</param>
        /// <param name="offset">count of elements to skip in result set</param>
        /// <param name="limit">maximum number of elements allowed</param>
        /// <param name="excludeSystemAlerts">Exclude alerts whose source Id is equal to Site Id</param>
        /// <returns>List of notifications matching the applied filters</returns>
        public IQueryable<NotificationSummary> GetNotificationSummary(Collection<NotificationLifecycle> notificationStates, Collection<NotificationRulePriorityType> notificationPriorities,
            Collection<int> notificationSourceType, string sourceId, Collection<string> notificationCategories, DateTime startDate, DateTime? endDate, string sortFilter, int offset, int limit, Collection<string> excludeSystemAlerts)
        {
            // When alerting is disabled the caller gets null rather than an empty set, so callers
            // must check for null before enumerating.
            if (!_isAlertsMonitorDataEnabled)
            {
                return null; //As Central Alerts is not enabled returning Null.
            }

            // A missing end date means "up to now" in UTC, but the validation below is still given
            // the original nullable value.
            var endDateParameter = endDate ?? DateTime.UtcNow;
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // The state and priority enums are turned into plain integers because the stored
            // columns hold the numeric values.
            var states = notificationStates.Cast<int>().ToList();
            var alertPriorities = notificationPriorities.Cast<int>().ToList();

            // The sort string is parsed by System.Linq.Dynamic, so it must name real properties of
            // NotificationSummary. Sorting comes before Skip and Take so that paging is stable,
            // and ToList runs the query once before it is handed back as an in-memory queryable.
            return NotificationSummaryQueryable(notificationSourceType, sourceId, notificationCategories, startDate,
                endDateParameter, states, alertPriorities, excludeSystemAlerts).OrderBy(sortFilter)
                .Skip(() => offset).Take(() => limit).ToList()
                .AsQueryable();
        }

        /// <summary>
        /// This method returns list of notifications based on parameters passed.
        /// </summary>
        /// <param name="notificationStates">Notification states</param>
        /// <param name="notificationPriorities">notification priorities</param>
        /// <param name="notificationSourceType">notification events types</param>
        /// <param name="sourceId">notification source id</param>
        /// <param name="notificationCategories">notification categories</param>
        /// <param name="startDate">notification start date</param>
        /// <param name="endDate">notification end date</param>
        /// <param name="excludeSystemAlerts">Exclude alerts whose source Id is equal to Site Id</param>
        /// <returns>Notification count matching the applied filters</returns>
        public int GetNotificationSummaryCount(Collection<NotificationLifecycle> notificationStates, Collection<NotificationRulePriorityType> notificationPriorities,
            Collection<int> notificationSourceType, string sourceId, Collection<string> notificationCategories, DateTime startDate, DateTime? endDate, Collection<string> excludeSystemAlerts)
        {
            // The count uses the same filters as the list method but no sort or paging, so it
            // gives the total a pager needs.
            if (!_isAlertsMonitorDataEnabled)
            {
                return 0;//As Central Alerts is not enabled returning 0.
            }
            var endDateParameter = endDate ?? DateTime.UtcNow;
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            return NotificationSummaryQueryable(notificationSourceType, sourceId, notificationCategories, startDate, endDateParameter,
                notificationStates.Cast<int>().ToList(), notificationPriorities.Cast<int>().ToList(), excludeSystemAlerts).Count();
        }

        /// <summary>
        /// This method dismisses a notification by moving it to the DELETED state.
        /// </summary>
        /// <param name="notificationId">key identifier of the notification</param>
        /// <param name="revive">if revive is true then move notification from DELETED to OPEN state, if its false move from OPEN to DELETED state </param>
        public bool DismissMonitorNotification(Guid notificationId, bool? revive)
        {
            if (!_isAlertsMonitorDataEnabled)
            {
                return false; //As Central Alerts is not enabled returning false.
            }

            //This function returns if the user is capable of dismissing the alerts.
            if (!_delegatedAdminUser.DissmissAlertsEnabled)
            {
                return false;
            }

            bool isDissmissed = false;
            // Single throws when no row matches, so the null check below never sees a missing
            // notification; a caller gets an exception instead of false.
            Notification existingNotification = DatabaseContext.Notifications.Where(notification => notification.Id.ToString() == notificationId.ToString()).Single();

            if (existingNotification != null)
            {
                // If Revive is true, find those DISMISSED notifications and make them OPENED.
                if (revive != null && revive == true && existingNotification.LifecycleState == ((int)NotificationLifecycle.DISMISSED))
                {
                    var notifications = new
                    {
                        LifecycleState = (int)NotificationLifecycle.OPENED
                    };
                    // SetValues copies only the matching LifecycleState property from the
                    // anonymous object, so the other columns keep their loaded values.
                    DatabaseContext.Entry(existingNotification).CurrentValues.SetValues(notifications);
                }
                // Otherwise it is a normal dismissal, if notification is opened mark it as dismissed.
                else if (revive != true)
                {
                    var notifications = new
                    {
                        LifecycleState = (int)NotificationLifecycle.DISMISSED
                    };
                    DatabaseContext.Entry(existingNotification).CurrentValues.SetValues(notifications);
                }

                // One save covers either branch; true is returned only after the save completes
                // without throwing.
                this.DatabaseContext.SaveChanges();
                isDissmissed = true;
            }

            return isDissmissed;
        }

        /// <summary>
        /// The notifications triggered in the range, in the given states and priorities, narrowed to the given source
        /// types, source and categories (the rule's template) when they are given, less those of the excluded sources.
        /// </summary>
        private IQueryable<NotificationSummary> NotificationSummaryQueryable(Collection<int> notificationSourceType, string sourceId, Collection<string> notificationCategories,
            DateTime startDate, DateTime endDate, List<int> states, List<int> alertPriorities, Collection<string> excludeSystemAlerts)
        {
            var notifications = DatabaseContext.Notifications.Where(notification => states.Contains(notification.LifecycleState)
                && alertPriorities.Contains(notification.NotificationPriority)
                && notification.FirstTimeNotificationTriggered >= startDate && notification.FirstTimeNotificationTriggered <= endDate);
            if (notificationSourceType != null && notificationSourceType.Count > 0)
            {
                notifications = notifications.Where(notification => notificationSourceType.Contains(notification.NotificationTarget.NotificationRuleTargetType));
            }

            if (notificationCategories != null && notificationCategories.Count > 0)
            {
                notifications = notifications.Where(notification => notificationCategories.Contains(notification.NotificationRule.NotificationTemplateId));
            }

            var summaries = from notification in notifications
                            from source in notification.NotificationTarget.NotificationTargetValues.DefaultIfEmpty()
                            select new { notification, SourceId = source.Value };
            if (!string.IsNullOrEmpty(sourceId))
            {
                summaries = summaries.Where(summary => summary.SourceId == sourceId);
            }

            if (excludeSystemAlerts != null && excludeSystemAlerts.Count > 0)
            {
                summaries = summaries.Where(summary => !excludeSystemAlerts.Contains(summary.SourceId));
            }

            return summaries.Select(summary => new NotificationSummary
            {
                NotificationId = summary.notification.Id,
                Date = summary.notification.FirstTimeNotificationTriggered ?? summary.notification.CreatedDate,
                NotificationState = summary.notification.LifecycleState,
                PolicyId = summary.notification.NotificationRuleId,
                PolicyName = summary.notification.NotificationRule.Name,
                SourceId = summary.SourceId,
                Category = summary.notification.NotificationRule.NotificationTemplateId
            });
        }
    }
}
