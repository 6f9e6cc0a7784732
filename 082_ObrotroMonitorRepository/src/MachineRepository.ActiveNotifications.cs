/*
 * Builds a deferred Entity Framework query that counts, for each supplied machine identifier, the
 * active Critical and Warning notifications whose target type is Computer or Machine.
 * Notifications are joined to their targets, then to the target values that match the identifiers,
 * then grouped by value and reduced to one row with two counts. Nothing runs until the caller
 * enumerates the result.
 */
using System;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.InterService;
using LIFECYCLE_STATE = Obrotro.Monitor.Model.Enums.LifecycleState;
using NOTIFICATION_PRIORITY = Obrotro.Monitor.Model.Enums.NotificationRulePriorityType;
using MONITORED_OBJECT_TYPE = Obrotro.Monitor.Model.Enums.NotificationRuleTargetType;


namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository : BaseRepository
    {
        


        #region public method

        public IQueryable<ResourceUtilizationData> GetActiveNotificationsByMachine(IQueryable<string> machineSids)
        {
            // When the feature check fails this returns null, not an empty query, so callers must
            // handle null.
            if (!FeatureCheck.CheckCurrentSupport(_alertsMonitorData, this.DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck)) return null;

            var notifications = DatabaseContext.Notifications.Where(x => x.LifecycleState == (int)LIFECYCLE_STATE.Active &&
                                                                    (x.NotificationPriority == (int)NOTIFICATION_PRIORITY.Critical || x.NotificationPriority == (int)NOTIFICATION_PRIORITY.Warning)); 
            var targets = DatabaseContext.NotificationTargets.Where(x => x.NotificationRuleTargetType == (int)MONITORED_OBJECT_TYPE.Computer || x.NotificationRuleTargetType == (int)MONITORED_OBJECT_TYPE.Machine);
            // Only the notification id, target id and priority are carried forward, and only
            // notifications whose target passed the type filter survive the join.
            var activeNotifications = notifications.Join(targets, notification => notification.NotificationTarget.Id, notificationTarget => notificationTarget.Id, (notification, notificationTarget) => new { NotificationId = notification.Id, TargetId = notificationTarget.Id, NotificationPriority = notification.NotificationPriority });

            // Because machineSids is an IQueryable, the Contains test becomes part of the same
            // query and the matching runs in the database.
            var notificationTargetValues = DatabaseContext.NotificationTargetValues.Where(x => machineSids.Contains(x.Value));
            
            // A machine with no matching active notification forms no group, so it is missing from
            // the result rather than appearing with zero counts.
            var notificationGroup = notificationTargetValues.Join(activeNotifications, target => target.NotificationTargetId, activeNotification => activeNotification.TargetId, (target, activeNotification) => new { target, activeNotification }).GroupBy(x => new { x.target.Value }, x => new { x.target, x.activeNotification });
            // Example: a value joined to two Warning rows and one Critical row gives WarningAlerts
            // 2 and CriticalAlerts 1.
            return notificationGroup.Select(notification => new ResourceUtilizationData
            {
                MachineId = notification.Key.Value,                
                WarningAlerts = notification.Where(x => x.activeNotification.NotificationPriority == (int)NOTIFICATION_PRIORITY.Warning).Count(),
                CriticalAlerts = notification.Where(x => x.activeNotification.NotificationPriority == (int)NOTIFICATION_PRIORITY.Critical).Count(),
            });
        }

        #endregion
        
    }
}
