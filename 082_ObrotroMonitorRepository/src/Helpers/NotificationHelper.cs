using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Notifications.Interfaces;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HypervisorMetric = Obrotro.Fma.Monitor.BrokerCodes.HypervisorAlertMetricCode;

namespace Obrotro.Monitor.Repository.Helpers
{
    public static class NotificationHelper
    {
        /// <summary>
        /// Records a hypervisor alert against a rule and returns the notification it was attached
        /// to, or null when a power alert for the same target falls inside the reannouncement
        /// interval. Only power alerts are deduplicated; every other metric always creates a new
        /// open notification.
        /// </summary>
        public static Notification AddNotificationRecord(DatabaseContext context, NotificationRule notificationRule, HypervisorAlert hypervisorAlert)
        {
            bool sendNewNotification = true;
            bool saveOldRecord = false;
            Notification savedNotification = null;
            //Select target value
            Hypervisor sourceHypervisor = context.Hypervisors.Where(x => x.Id == hypervisorAlert.HypervisorId).FirstOrDefault();
            // The target value is the key used to match earlier notifications, so any change to
            // these resource templates stops new alerts from matching records already stored.
            string targetValue = string.IsNullOrEmpty(hypervisorAlert.Host) ? string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("HypervisorAlertSourceName"), sourceHypervisor.Name) :
                                                                              string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("HypervisorAlertHostSourceName"), sourceHypervisor.Name, hypervisorAlert.Host);



            // New notifications get exactly one target value, which is why BuildEmail can read
            // only the first value.
            IList<string> targetValuesToNotify = new List<string> { targetValue };
            if (hypervisorAlert.Metric == HypervisorMetric.PowerMetric)
            {
                //if there is a Power notification sent in the last hour we will not send one neither an NotificationLogBegin one. 
                var existingNotifications = context.Notifications.Where(x => x.NotificationRuleId == notificationRule.Id)
                    .SelectMany(existingNotification => existingNotification.NotificationTarget.NotificationTargetValues, (existingNotification, target)
                                              => new { existingNotification, target })
                    .ToList();
                // A missing parameter, more than one match, or a non-integer value all leave the
                // one-hour default in place.
                var parameters = notificationRule.NotificationRuleParameters.Where(x => x.TemplateParameterId == "AlarmReannouncement").Select(x => x).ToList();
                // we are grabbing the reannouncement time from the database otherwise using default 
                // timer of an hour if something does not work out while fetching that.
                TimeSpan reAnnouncementTimer = new TimeSpan(1, 0, 0);
                int reannouncementTimerValue;
                if (parameters.Count() == 1 && int.TryParse(parameters[0].Value, out reannouncementTimerValue))
                {
                    // The stored value is in seconds, so "1800" gives a 30-minute interval and "0"
                    // lets every alert through the first check.
                    reAnnouncementTimer = TimeSpan.FromSeconds(reannouncementTimerValue);
                }

                if (existingNotifications != null)
                {
                    foreach (var notification in existingNotifications)
                    {
                        // A notification that was never reannounced counts as sent at
                        // DateTime.MinValue, so the elapsed time is huge and it never suppresses
                        // the alert.
                        DateTime lastNotificationTime = notification.existingNotification.LastReannouncementTime.HasValue ? notification.existingNotification.LastReannouncementTime.GetValueOrDefault() : DateTime.MinValue;

                        // The skip check looks at every notification with this target, whatever
                        // its lifecycle state, so a recent closed one still suppresses the alert.
                        if (notification.target.Value.Equals(targetValue))
                        {
                            //Skip notification as the reannouncement interval has not elapsed yet
                            if (hypervisorAlert.Raised.Subtract(lastNotificationTime) < reAnnouncementTimer)
                            {
                                sendNewNotification = false;
                                break;
                            }
                        }

                        // If more than an hour has passed since the last time the power alert was sent then we will reannounce it and change the existing notification.
                        if (notification.target.Value.Equals(targetValue) && notification.existingNotification.LifecycleState == (int)NotificationLifecycle.Open)
                        {
                            // Strictly greater: an alert raised exactly one interval after the
                            // last announcement is neither skipped nor reused, and a new open
                            // notification is created. Example: with a 3600 s interval and the
                            // last announcement at 10:00, an alert at 11:00 creates a new record
                            // and one at 11:00:01 reuses this one.
                            if (hypervisorAlert.Raised.Subtract(lastNotificationTime) > reAnnouncementTimer)
                            {
                                saveOldRecord = true;
                                savedNotification = notification.existingNotification;
                                // The loop stops at the first match in query order, so if several
                                // open notifications share the target, only that one is updated.
                                break;
                            }
                        }
                    }
                }
            }

            if (!sendNewNotification)
            {
                return null;
            }
            // The first rule target is used; if the rule has none, creating the notification fails
            // when it reads the target type.
            var notificationTargetFromRule = context.NotificationRuleTargets.Where(x => x.NotificationRuleId == notificationRule.Id).FirstOrDefault();
            //Start the log records
            var notificationLogBegin = AddNotificationLogForState(NotificationState.Begin, context, false, notificationRule, (int)hypervisorAlert.Severity, hypervisorAlert.Raised, null);
            
            // The begin log must exist before the notification so that it can be attached to
            // either the reused or the new record below.
            if (!saveOldRecord)
            {
                var notif = AddNotificationForNotificationLog(NotificationLifecycle.Open, context, true, notificationRule, (int)hypervisorAlert.Severity, hypervisorAlert.Raised, null,
                                                                    notificationTargetFromRule, targetValuesToNotify); //we need to commit here because we will need the Id
                // The notification was saved through a separate, already disposed context, so it
                // is loaded again here to be tracked by this context before the rule and log are
                // attached.
                savedNotification = context.Notifications.Find(notif.Id); //we need to reload because attaching entity to other context dosent attached the source rule linked
                savedNotification.NotificationRule = notificationRule;
            }

            if (saveOldRecord)
            {
                // Moving LastReannouncementTime forward restarts the suppression window for later
                // alerts on this target.
                savedNotification.LastReannouncementTime = hypervisorAlert.Raised;
                savedNotification.LastTimeConditionTrue = hypervisorAlert.Raised;
                savedNotification.ModifiedDate = hypervisorAlert.Raised;
                notificationLogBegin.IsReannouncement = true;
            }

            notificationLogBegin.NotificationTarget = savedNotification.NotificationTarget;
            savedNotification.NotificationLogs.Add(notificationLogBegin);
            context.NotificationsLogs.Add(notificationLogBegin);
            // One save stores the begin log together with any update to a reused notification.
            context.SaveChanges();
            return savedNotification;
        }

        /// <summary>
        /// Helper to create a new notification log and queue it for storage. This method also associates the notification log to the notification
        /// </summary>
        /// <param name="state">the state of the new notification log</param>
        /// <param name="dbContext">the db context which will be used to create the new notification log</param>
        /// <param name="commit">value indicating whether the new notification log should be committed to the database</param>
        /// <param name="sourceRule">the rule used when evaluating the notification</param>
        /// <param name="sourcePriority">the priority of the rule which was used when evaluating the notification</param>
        /// <param name="evaluatedAt">the time for the rule evaluation</param>
        /// <param name="activeNotification">The active notification associated with this evaluation; this will become the `origin` of the notification log</param>
        /// <returns>The newly created log</returns>
        private static NotificationLog AddNotificationLogForState(
            NotificationState state,
            DatabaseContext dbContext,
            bool commit,
            NotificationRule sourceRule,
            int sourcePriority,
            DateTime evaluatedAt,
            Notification activeNotification
            )
        {
            NotificationLog notificationLogCreated = null;

            // A null context is only traced; the method carries on and the log is built
            // regardless.
            if (dbContext == null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("AddNotificationLogForState: Database Context is null");
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Adding a current notification state record and a begin record");
            notificationLogCreated = new NotificationLog
            {
                IsReannouncement = false,
                NotificationPriority = sourcePriority,
                NotificationState = (int)state,
                NotificationStateChangeDate = evaluatedAt
            };

            if (sourceRule != null)
            {
                notificationLogCreated.NotificationRule = sourceRule;
            }

            if (activeNotification != null)
            {
                notificationLogCreated.Notification = activeNotification;
                notificationLogCreated.NotificationTarget = activeNotification.NotificationTarget;
            }


            // When commit is false the log is only built and the caller has to add and save it, as
            // AddNotificationRecord does.
            if (commit)
            {
                dbContext.NotificationsLogs.Add(notificationLogCreated);
                dbContext.SaveChanges();
            }

            return notificationLogCreated;
        }

        /// <summary>
        /// Helper to create a new Notification for given notification log and save it in the request repository's database context
        /// </summary>
        /// <param name="lifecycleState">the lifecycle state of the new notification</param>
        /// <param name="dataBaseContext">the db context which will be used to create the new notification</param>
        /// <param name="commit">value indicating whether the new notification should be committed to the database</param>
        /// <param name="sourceRule">The notification rule to use when evaluating the notification</param>
        /// <param name="sourcePriority">the priority of the rule which was used when evaluating the notification</param>
        /// <param name="evaluatedAt">the time for the rule evaluation</param>
        /// <param name="activeNotificationLog">The notification log associated with this evaluation; this will be updated to include the proper `origin` of the notification</param>
        /// <param name="ruleTarget">The notification rule target to use when evaluating the notification</param>
        /// <param name="targetValues">The target value to use while creating an new Notification</param>
        /// <returns>The newly created log</returns>
        private static Notification AddNotificationForNotificationLog(
            NotificationLifecycle lifecycleState,
            DatabaseContext dataBaseContext,
            bool commit,
            NotificationRule sourceRule,
            int sourcePriority,
            DateTime evaluatedAt,
            NotificationLog activeNotificationLog,
            NotificationRuleTarget ruleTarget,
            IList<string> targetValues)
        {
            if (dataBaseContext == null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("AddNotificationForNotificationLog: Database Context is null");
            }

            // Works in a fresh context for the same virtual site and disposes it in finally, so
            // the returned entity is no longer tracked by any context. A null dataBaseContext only
            // gets an error trace before this line throws.
            var dbContext = DatabaseContext.DatabaseContextCreator(dataBaseContext.VirtualSiteContext);
            if (sourceRule != null)
            {
                // Find loads the rule into this new context so that saving does not insert a
                // second copy of it.
                sourceRule = dbContext.NotificationRules.Find(sourceRule.Id); // attach the notification rule to the context.
            }

            try
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Adding a notification record");
                var notificationCreated = dbContext.Notifications.Create();
                notificationCreated.NotificationPriority = sourcePriority;
                notificationCreated.LifecycleState = (int)lifecycleState;
                notificationCreated.FirstTimeConditionTrue = evaluatedAt;
                notificationCreated.LastTimeConditionTrue = evaluatedAt;
                notificationCreated.FirstTimeNotificationTriggered = evaluatedAt;
                // LastReannouncementTime starts equal to the first trigger time, and
                // AddNotificationRecord compares later power alerts against it.
                notificationCreated.LastReannouncementTime = evaluatedAt;
                notificationCreated.ModifiedDate = evaluatedAt;

                // Create target as part of notification because targets 
                // are different for rules with same targets but different 
                // thresholds
                var notificationTarget = dbContext.NotificationTargets.Create();
                notificationTarget.Notification = notificationCreated;
                notificationTarget.NotificationRuleTargetType = ruleTarget.NotificationRuleTargetType;
                notificationTarget.NotificationTargetValues = new List<NotificationTargetValue>();
                // Add target values to the NotificationTarget
                foreach (var targetValue in targetValues)
                {
                    var targetValueCreated = dbContext.NotificationTargetValues.Create();
                    targetValueCreated.NotificationTarget = notificationTarget;
                    targetValueCreated.Value = targetValue;

                    notificationTarget.NotificationTargetValues.Add(targetValueCreated);
                }

                dbContext.NotificationTargets.Add(notificationTarget);
                dbContext.NotificationTargetValues.AddRange(notificationTarget.NotificationTargetValues);
                notificationCreated.NotificationTarget = notificationTarget;

                if (sourceRule != null)
                {
                    notificationCreated.NotificationRule = sourceRule;
                }
                if (activeNotificationLog != null)
                {
                    activeNotificationLog.Notification = notificationCreated;
                    activeNotificationLog.NotificationTarget = notificationCreated.NotificationTarget;
                }


                if (commit)
                {
                    // Without commit, nothing is saved and the context is disposed, so the created
                    // entities are lost unless the caller attaches them somewhere else.
                    var createdNotification = dbContext.Notifications.Add(notificationCreated);
                    createdNotification.NotificationTarget.Notification = createdNotification;
                    // The Id is still the default here; SaveChanges fills in the real keys through
                    // the navigation property set on the line above.
                    createdNotification.NotificationTarget.NotificationId = createdNotification.Id;
                    dbContext.SaveChanges();
                }

                return notificationCreated;
            }
            finally
            {
                dbContext.Dispose();
                dbContext = null;
            }
        }

        /// <summary>
        /// Send E-mail messages to the configured recipients.
        /// </summary>
        public static void SendEmail(
            NotificationRule notificationRule,
            IRuleTemplate ruleTemplate,
            Notification notification,
            SmtpClient smtpClient,
            ICollection<NotificationActionEmail> notificationActionEmails,
            DatabaseContext context)
        {
            // Each email action may name a different server, so the shared SmtpClient is
            // reconfigured on every pass and keeps the settings from the previous one.
            foreach (var actionEmail in notificationActionEmails)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Email for hypervisor alert");
                var email = new MailMessage();
                string htmlEmailBody = null;
                var serverConfiguration = actionEmail.ServerConfiguration;

                email.Sender = new MailAddress(serverConfiguration.Sender);
                email.From = new MailAddress(serverConfiguration.Sender);

                if (actionEmail.EmailAddresses != null && actionEmail.EmailAddresses.Any())
                {
                    foreach (var rcpt in actionEmail.EmailAddresses)
                    {
                        email.To.Add(rcpt.EmailAddress);
                    }

                    BuildEmail(email, notificationRule, ruleTemplate, notification, actionEmail, context, out htmlEmailBody);

                    // EnableSsl is reset to false first so that a non-SSL server does not inherit
                    // SSL from an earlier action.
                    smtpClient.Host = serverConfiguration.HostName;
                    smtpClient.Port = (int)serverConfiguration.Port;
                    smtpClient.EnableSsl = false;

                    // The server configuration field Protocol will populate from the phprovider.xml
                    // which contains values like SMTP-AUTO-DETECT, SMTP-SSL, etc. Accordingly, we
                    // need to check if the values of Protocol will be SMTP-SSL or SMTP-TLS then
                    // Active EnableSsl.
                    if ((serverConfiguration.Protocol.ToUpperInvariant()).Equals("SMTP-SSL") ||
                        (serverConfiguration.Protocol.ToUpperInvariant()).Equals("SMTP-TLS")
                        )
                    {
                        smtpClient.EnableSsl = true;
                    }

                    smtpClient.UseDefaultCredentials = false;

                    if (serverConfiguration.RequiresAuthentication)
                    {
                        // The password is kept as a SecureString and disposed once the credential
                        // is built. The credential keeps its own copy, so Send still works after
                        // disposal.
                        using (var clearTextPassword = KeySharing.GetInstance(context.VirtualSiteContext).DecryptSecret(Convert.FromBase64String(serverConfiguration.EncryptedPassword)))
                        {
                            var cred = new NetworkCredential(serverConfiguration.UserName, clearTextPassword);
                            smtpClient.UseDefaultCredentials = false;
                            smtpClient.Credentials = cred;
                        }
                    }

                    // An exception thrown while sending stops the loop, and the remaining email
                    // actions are not sent.
                    smtpClient.Send(email);
                }
                else
                {
                    // An action with no recipients is skipped after a trace, without building or
                    // sending anything.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("NotificationHelper: No Email recipients");
                }
            }
        }

        /// <summary>
        /// Builds the subject and body of the E-mail message.
        /// </summary>
        private static void BuildEmail(
            MailMessage email,
            NotificationRule notificationRule,
            IRuleTemplate ruleTemplate,
            Notification notification,
            NotificationActionEmail actionEmail,
            DatabaseContext context,
            out string htmlBody)
        {
            string culture;
            // This throws if the notification has no target values, and only the first value
            // appears in the subject and body.
            var notificationTargetValue = notification.NotificationTarget.NotificationTargetValues.FirstOrDefault().Value;
            if (actionEmail.CultureName != null)
            {
                culture = actionEmail.CultureName;
            }
            else
            {
                // With no culture on the action, the current thread's UI culture is used;
                // CreateSpecificCulture maps a neutral name to a specific culture so the date is
                // formatted the same way.
                culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            }

            var cultureInfo = CultureInfo.CreateSpecificCulture(culture);

            // The value throws if LastReannouncementTime is null; records created by this helper
            // always set it. Example: "June 03, 2024 2:05 PM (UTC +2)".
            var timestamp = notification.LastReannouncementTime.Value.ToLocalTime().ToString("MMMMM dd, yyyy h:mm tt (UTC z)", cultureInfo);
            email.Subject = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailSubjectTemplate"),
                (
                    notification.NotificationPriority == 0 ?
                        Properties.Resources.ResourceManager.GetString("TriggeredEmailPriorityCritical") :
                        Properties.Resources.ResourceManager.GetString("TriggeredEmailPriorityWarning")
                ),
                notificationTargetValue,
                ruleTemplate.GetTemplateDescription(cultureInfo),
                timestamp);
            var body = new StringBuilder();
            var htmlBodyBuilder = new StringBuilder("<HTML><HEAD></HEAD><BODY>");

            // The body templates are looked up in the target culture, but the subject template and
            // the priority words use the default resource culture.
            var messageLine = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailContentSummaryTemplate", cultureInfo),
                (
                    notification.NotificationPriority == 0 ?
                        Properties.Resources.ResourceManager.GetString("TriggeredEmailPriorityCritical") :
                        Properties.Resources.ResourceManager.GetString("TriggeredEmailPriorityWarning")
                ),
                notificationTargetValue,
                ruleTemplate.GetTemplateDescription(cultureInfo),
                timestamp
                );
            body.AppendLine(messageLine);
            htmlBodyBuilder.Append(messageLine);

            body.AppendLine();
            htmlBodyBuilder.Append("<br>");

            var alertLevelMessageLine = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailContentAlertLevelTemplate", cultureInfo),
                (
                    notification.NotificationPriority == 0 ?
                        Properties.Resources.ResourceManager.GetString("TriggeredEmailPriorityCritical") :
                        Properties.Resources.ResourceManager.GetString("TriggeredEmailPriorityWarning")
                ));
            body.AppendLine(alertLevelMessageLine);
            htmlBodyBuilder.Append(alertLevelMessageLine).Append("<br>");

            var targetMessageLine = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailContentTargetTemplate", cultureInfo),
                notificationTargetValue);
            body.AppendLine(targetMessageLine);
            htmlBodyBuilder.Append(targetMessageLine).Append("<br>");

            var triggerMessageLine = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailContentTimeTemplate", cultureInfo),
                timestamp);
            body.AppendLine(triggerMessageLine);

            htmlBodyBuilder.Append(triggerMessageLine).Append("<br>");

            string siteMessageLine = null;
            // The site name from the server configuration wins; only when it is empty is the site
            // name taken from the virtual site context.
            if (!string.IsNullOrEmpty(actionEmail.ServerConfiguration.Site))
            {
                siteMessageLine = string.Format(
                    cultureInfo,
                    Properties.Resources.ResourceManager.GetString("TriggeredEmailContentSiteTemplate", cultureInfo),
                    actionEmail.ServerConfiguration.Site);
            }
            else
            {
                siteMessageLine = string.Format(
                    cultureInfo,
                    Properties.Resources.ResourceManager.GetString("TriggeredEmailContentSiteTemplate", cultureInfo),
                    InterService.FeatureCheck.GetSiteName(context.VirtualSiteContext as InterService.IVirtualSiteFeatureCheck));
            }

            body.AppendLine(siteMessageLine);
            htmlBodyBuilder.Append(siteMessageLine).Append("<br>");

            var policyMessageLine = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailContentPolicyTemplate", cultureInfo),
                notificationRule.NotificationRuleGroup.Name);
            body.AppendLine(policyMessageLine);
            htmlBodyBuilder.Append(policyMessageLine).Append("<br>");

            var descriptionMessageLine = string.Format(
                cultureInfo,
                Properties.Resources.ResourceManager.GetString("TriggeredEmailContentDescriptionTemplate", cultureInfo),
                ruleTemplate.GetTemplateDescription(cultureInfo));
            body.AppendLine(descriptionMessageLine);
            htmlBodyBuilder.Append(descriptionMessageLine);

            // The HTML body is handed back through the out parameter only; the message itself
            // carries just the plain-text body.
            htmlBody = htmlBodyBuilder.ToString();
            email.Body = body.ToString();
        }
    }
}
