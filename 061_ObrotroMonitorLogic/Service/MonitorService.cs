/*
 * Answers the Monitor's operations by running each inside a checked call that may demand a
 * permission, tests database access and gives the work a fresh DatabaseContext (Checked), or
 * inside CheckedCall alone for the configuration and feature calls. Getters filter an entity set
 * by optional arguments, run the query with ToList, then wrap each entity in its contract type.
 * Setters copy the contract object into an entity and Store it as new when its Id is 0, else as
 * modified. Removals merge their single and collection arguments through Ids, and Remove reports
 * UnknownObject when nothing matches. Out parameters are set from locals only after the checked
 * call returns, so they keep their null or default value whenever the work does not reach its
 * assignment.
 */
namespace Obrotro.Monitor.Service
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Net.Mail;
    using System.Security;
    using Obrotro.ConfigurationLogging.Client;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Monitor.DataModel;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Apm;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.Pnaa;
    using Obrotro.Monitor.Notifications;
    using Obrotro.Monitor.Notifications.PowerShell;
    using Obrotro.Monitor.Repository;
    using Obrotro.Monitor.Repository.Helpers;

    /// <summary>
    /// The Monitor service's WCF service: the FMA SDK's common cmdlets of ServiceCore and the Monitor's own operations
    /// (IMonitor). Each of these demands the permission its AdminOperation names, as ServiceCore's operations do, and
    /// works on the Monitor's configuration (062), its database through the Monitor repository (082) once the service's
    /// database answers, and the contract copies of the model (039).
    /// </summary>
    public sealed class MonitorService : ServiceCore, IMonitor
    {
        /// <summary>
        /// Resolved once per service instance. Every permission demand goes through it, and
        /// DismissMonitorNotificationRule also builds the repository's UserObjects from it.
        /// </summary>
        private readonly IDelegatedAdminProvider admin = TypeResolver<IDelegatedAdminProvider>.Instance;

        /// <summary>
        /// Stores service configuration data and tests database access for Checked.
        /// ResetEnabledFeatures casts it to MonitorLogic, so that call relies on the resolved
        /// instance being one.
        /// </summary>
        private readonly ICommonCmdletsLogic logic = TypeResolver<ICommonCmdletsLogic>.Instance;

        public ReturnRecord GetConfigurationSettings(out MonitorConfiguration config)
        {
            // Captured by the lambda and copied to config afterwards, so config stays null if the
            // permission demand stops the work.
            MonitorConfiguration result = null;
            var record = this.CheckedCall("GetConfigurationSettings", () =>
            {
                this.admin.DemandPermission("GetConfiguration");
                result = new MonitorConfiguration();
                // Each writable property of a fresh object is filled from the instance GetInstance
                // returns, so the caller gets a snapshot, not the live configuration; read-only
                // properties keep their defaults.
                foreach (var property in typeof(MonitorConfiguration).GetProperties().Where(p => p.CanWrite))
                {
                    property.SetValue(result, property.GetValue(MonitorSystemConfiguration.GetInstance()));
                }

                return Done();
            });
            config = result;
            return record;
        }

        /// <summary>Each setting is stored as the service's configuration data, then applied and broadcast to the workers.</summary>
        public ReturnRecord SetConfigurationSettings(Dictionary<string, string> config, Guid? loggingId)
        {
            return this.CheckedCall("SetConfigurationSettings", () =>
            {
                this.admin.DemandPermission("SetConfiguration");
                var configuration = MonitorSystemConfiguration.GetInstance();
                // Settings are applied one at a time in dictionary order. The first unknown key or
                // failed store returns at once, so settings handled before it stay stored and set,
                // but BroadcastSettings is not reached.
                foreach (var setting in config)
                {
                    // GetProperty matches the key against a public property name exactly,
                    // including case.
                    var property = typeof(MonitorSystemConfiguration).GetProperty(setting.Key);
                    if (property == null || !property.CanWrite)
                    {
                        return ReturnRecord.CreateRecord(ReturnCode.UnknownObject);
                    }

                    // The raw string is stored under the setting's name before the live property
                    // changes; the detail list and the out value are not used.
                    var stored = this.logic.SetServiceConfigurationData(new List<OperationDetailInfoBase>(), setting.Key, setting.Value, out _);
                    if (!stored.IsSuccess)
                    {
                        return stored;
                    }

                    // Converted with the invariant culture, so the result does not depend on the
                    // server's culture: the value "30" for an int property becomes 30, and "true"
                    // for a bool becomes true.
                    property.SetValue(configuration, Convert.ChangeType(setting.Value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                }

                // Broadcast once, after every setting in the dictionary has been stored and
                // applied.
                configuration.BroadcastSettings();
                return Done();
            });
        }

        public ReturnRecord GetMonitorNotificationRule(out ICollection<MonitorNotificationRule> returnedRules, long? id, ICollection<long> ids, string cultureName, string templateId, MonitorRuleTemplate monitorRuleTemplate)
        {
            ICollection<MonitorNotificationRule> result = null;
            var record = this.Checked("GetMonitorNotificationRule", "GetNotificationRule", context =>
            {
                // A template id string takes precedence over the template object's Id; when both
                // are null, rules of every template are returned.
                string template = templateId ?? monitorRuleTemplate?.Id;
                // Every filter that is not null must hold, so id 5 with ids {5, 6} returns only
                // rule 5. ToList runs the query in the database before the contract objects are
                // built in memory.
                result = context.NotificationRules
                    .Where(r => (id == null || r.Id == id) && (ids == null || ids.Contains(r.Id)) && (template == null || r.NotificationTemplateId == template))
                    .ToList().Select(r => new MonitorNotificationRule(r)).ToList();
                return Done();
            });
            returnedRules = result;
            return record;
        }

        public ReturnRecord SetMonitorNotificationRule(out MonitorNotificationRule updatedRule, MonitorNotificationRule monitorNotificationRule)
        {
            MonitorNotificationRule result = null;
            var record = this.Checked("SetMonitorNotificationRule", "SetNotificationRule", context =>
            {
                // The template is looked up through a NotificationRule that carries only the
                // template id, and Copy uses it to build the entity.
                var template = NotificationRuleTemplateProvider.GetRuleTemplate(new NotificationRule { NotificationTemplateId = monitorNotificationRule.NotificationTemplateId });
                var rule = MonitorNotificationRule.Copy(monitorNotificationRule, template);
                // An Id of 0 marks a new rule to insert; any other Id makes the copy replace every
                // column of the stored row with that Id.
                Store(context, rule, rule.Id == 0);
                // Built after Store's SaveChanges, so the returned rule carries any key the
                // database assigned.
                result = new MonitorNotificationRule(rule);
                return Done();
            });
            updatedRule = result;
            return record;
        }

        public ReturnRecord RemoveMonitorNotificationRule(long? id, MonitorNotificationRule rule, long[] ids, MonitorNotificationRule[] rules)
        {
            // Ids are gathered before the call: id 3, ids {3, 4} and no rule objects give the set
            // {3, 4}.
            var all = Ids(id, rule?.Id, ids, rules?.Select(r => r.Id));
            // UnknownObject comes back only when none of the ids match; when some do, those are
            // removed and the others are ignored.
            return this.Checked("RemoveMonitorNotificationRule", "RemoveNotificationRule", context => Remove(context, context.NotificationRules.Where(r => all.Contains(r.Id))));
        }

        public ReturnRecord RemoveMonitorNotificationRuleAction(long id)
        {
            return this.Checked("RemoveMonitorNotificationRuleAction", "RemoveNotificationRuleAction", context => Remove(context, context.NotificationRuleActions.Where(a => a.Id == id)));
        }

        /// <summary>The notifications of the rule (every rule's where none is given) of the priorities given are dismissed, or revived.</summary>
        public ReturnRecord DismissMonitorNotificationRule(long? id, NotificationRule notificationRule, long? priority, ICollection<int> priorities, string priorityString, ICollection<string> priorityStrings, bool? revive)
        {
            return this.Checked("DismissMonitorNotificationRule", "DismissNotificationRule", context =>
            {
                // The explicit id takes precedence over the rule object's Id; with neither,
                // notifications of every rule are considered.
                long? ruleId = id ?? notificationRule?.Id;
                // Numeric priorities and priority names are merged into one list of ints. Names
                // are parsed case-insensitively as NotificationRulePriorityType, and Enum.Parse
                // throws on a name that is not a member. Priority 2 with priorities {1} gives {1,
                // 2}.
                var wanted = (priorities ?? new int[0])
                    .Concat(priority.HasValue ? new[] { (int)priority.Value } : new int[0])
                    .Concat((priorityStrings ?? new string[0]).Concat(priorityString == null ? new string[0] : new[] { priorityString })
                        .Select(p => (int)(NotificationRulePriorityType)Enum.Parse(typeof(NotificationRulePriorityType), p, true)))
                    .ToList();
                // The repository does the per-notification dismissal, checked against the caller's
                // objects and the alerts feature support.
                var repository = new NotificationRepository(context, new UserObjects(this.admin), FeatureCheck.CheckCurrentSupport(FeatureCheck.AlertsMonitorData));
                // An empty priority list matches notifications of every priority. Only ids are
                // selected, since the repository works by id.
                var notifications = context.Notifications
                    .Where(n => (ruleId == null || n.NotificationRuleId == ruleId) && (!wanted.Any() || wanted.Contains(n.NotificationPriority)))
                    .Select(n => n.Id).ToList();
                // All stops at the first refusal, so later notifications are not attempted while
                // earlier ones stay dismissed, and UnauthorizedUser is returned. When nothing
                // matches, All over the empty list is true and NoError is returned.
                return notifications.All(n => repository.DismissMonitorNotification(n, revive)) ? Done() : ReturnRecord.CreateRecord(ReturnCode.UnauthorizedUser);
            });
        }

        public ReturnRecord GetMonitorNotificationAction(out ICollection<MonitorNotificationRuleAction> actions, long? id)
        {
            ICollection<MonitorNotificationRuleAction> result = null;
            var record = this.Checked("GetMonitorNotificationAction", "GetNotificationAction", context =>
            {
                // A null id returns every notification rule action.
                result = context.NotificationRuleActions.Where(a => id == null || a.Id == id).ToList().Select(a => new MonitorNotificationRuleAction(a)).ToList();
                return Done();
            });
            actions = result;
            return record;
        }

        public ReturnRecord GetMonitorNotificationRuleGroup(out ICollection<MonitorNotificationRuleGroup> monitorRuleGroups, string cultureName, long? id, ICollection<long> ids, string name, ICollection<string> excludeSystemAlerts)
        {
            ICollection<MonitorNotificationRuleGroup> result = null;
            var record = this.Checked("GetMonitorNotificationRuleGroup", "GetNotificationRuleGroup", context =>
            {
                // Groups named in excludeSystemAlerts are always left out, even when their id is
                // asked for.
                var excluded = excludeSystemAlerts ?? new string[0];
                result = context.NotificationRuleGroups
                    .Where(g => (id == null || g.Id == id) && (ids == null || ids.Contains(g.Id)) && (name == null || g.Name == name) && !excluded.Contains(g.Name))
                    .ToList().Select(g => new MonitorNotificationRuleGroup(g)).ToList();
                return Done();
            });
            monitorRuleGroups = result;
            return record;
        }

        /// <summary>The templates that the stored rules name, each as NotificationRuleTemplateProvider gives it.</summary>
        public ReturnRecord GetMonitorNotificationRuleTemplate(out ICollection<MonitorRuleTemplate> monitorRuleTemplates, string cultureName, string id, string targetType)
        {
            ICollection<MonitorRuleTemplate> result = null;
            var record = this.Checked("GetMonitorNotificationRuleTemplate", "GetNotificationRuleTemplate", context =>
            {
                // A null culture name becomes the invariant culture; a name the runtime does not
                // know makes the constructor throw.
                var culture = new System.Globalization.CultureInfo(cultureName ?? string.Empty);
                // Only templates that stored rules use are returned, and grouping by template Id
                // lists each once however many rules use it. targetType is compared with each
                // target type's ToString, case-sensitively.
                result = context.NotificationRules.Where(r => id == null || r.NotificationTemplateId == id).ToList()
                    .Select(NotificationRuleTemplateProvider.GetRuleTemplate).GroupBy(t => t.Id).Select(t => new MonitorRuleTemplate(culture, t.First()))
                    .Where(t => targetType == null || t.TargetTypes.Any(x => x.ToString() == targetType)).ToList();
                return Done();
            });
            monitorRuleTemplates = result;
            return record;
        }

        public ReturnRecord SetMonitorNotificationActionEmail(out MonitorNotificationActionEmail updatedMonitorNotificationActionEmail, MonitorNotificationActionEmail monitorNotificationActionEmail)
        {
            MonitorNotificationActionEmail result = null;
            var record = this.Checked("SetMonitorNotificationActionEmail", "SetNotificationActionEmail", context =>
            {
                var email = MonitorNotificationActionEmail.Copy(monitorNotificationActionEmail);
                // An Id of 0 inserts the email action; any other Id replaces the stored row with
                // that Id.
                Store(context, email, email.Id == 0);
                result = new MonitorNotificationActionEmail(email);
                return Done();
            });
            updatedMonitorNotificationActionEmail = result;
            return record;
        }

        /// <summary>The groups are removed; their rules leave them, disabled where disableRules is set.</summary>
        public ReturnRecord RemoveMonitorNotificationRuleGroup(long? ruleId, MonitorNotificationRuleGroup ruleGroupId, ICollection<long> ids, ICollection<MonitorNotificationRuleGroup> ruleGroupIds, bool? disableRules)
        {
            var all = Ids(ruleId, ruleGroupId?.Id, ids, ruleGroupIds?.Select(g => g.Id));
            return this.Checked("RemoveMonitorNotificationRuleGroup", "RemoveNotificationRuleGroup", context =>
            {
                // Rules leave their removed groups before the groups go. Enabled becomes false
                // only when disableRules is true; otherwise it is unchanged.
                foreach (var rule in context.NotificationRules.Where(r => r.NotificationRuleGroupId != null && all.Contains(r.NotificationRuleGroupId.Value)))
                {
                    rule.NotificationRuleGroupId = null;
                    rule.Enabled = rule.Enabled && disableRules != true;
                }

                // The rule changes are saved by Remove's SaveChanges. When no group matches,
                // Remove returns before saving, so the rules are left as they were.
                return Remove(context, context.NotificationRuleGroups.Where(g => all.Contains(g.Id)));
            });
        }

        public ReturnRecord GetMonitorNotificationActionEmail(out ICollection<MonitorNotificationActionEmail> returnedActionEmails, long? id, ICollection<long> ids, string cultureName)
        {
            ICollection<MonitorNotificationActionEmail> result = null;
            var record = this.Checked("GetMonitorNotificationActionEmail", "GetNotificationActionEmail", context =>
            {
                // Unlike the other filters, cultureName here selects actions of that culture only;
                // null means any culture.
                result = context.NotificationActionEmails
                    .Where(e => (id == null || e.Id == id) && (ids == null || ids.Contains(e.Id)) && (cultureName == null || e.CultureName == cultureName))
                    .ToList().Select(e => new MonitorNotificationActionEmail(e)).ToList();
                return Done();
            });
            returnedActionEmails = result;
            return record;
        }

        public ReturnRecord RemoveMonitorNotificationActionEmail(long? id, ICollection<long> ids)
        {
            // This call has no object arguments, so only id and ids feed the set.
            var all = Ids(id, null, ids, null);
            return this.Checked("RemoveMonitorNotificationActionEmail", "RemoveNotificationActionEmail", context => Remove(context, context.NotificationActionEmails.Where(e => all.Contains(e.Id))));
        }

        public ReturnRecord RemoveMonitorNotificationEmailServerConfiguration(long id)
        {
            return this.Checked("RemoveMonitorNotificationEmailServerConfiguration", "RemoveNotificationEmailServerConfiguration", context => Remove(context, context.NotificationEmailServerConfigurations.Where(c => c.Id == id)));
        }

        public ReturnRecord SetMonitorNotificationRuleGroup(out ICollection<MonitorNotificationRuleGroup> returnedRuleGroups, ICollection<MonitorNotificationRuleGroup> monitorRuleGroups)
        {
            ICollection<MonitorNotificationRuleGroup> result = null;
            var record = this.Checked("SetMonitorNotificationRuleGroup", "SetNotificationRuleGroup", context =>
            {
                // Each group is copied and then stored with its own SaveChanges, so groups stored
                // before a failure stay saved.
                var groups = monitorRuleGroups.Select(MonitorNotificationRuleGroup.Copy).ToList();
                groups.ForEach(g => Store(context, g, g.Id == 0));
                result = groups.Select(g => new MonitorNotificationRuleGroup(g)).ToList();
                return Done();
            });
            returnedRuleGroups = result;
            return record;
        }

        /// <summary>The password is kept encrypted by the site's secret encryption manager, which NotificationHelper decrypts it with.</summary>
        public ReturnRecord SetMonitorNotificationEmailServerConfiguration(out MonitorNotificationEmailServerConfiguration updatedConfiguration, MonitorNotificationEmailServerConfiguration configuration, char[] password)
        {
            MonitorNotificationEmailServerConfiguration result = null;
            var record = this.Checked("SetMonitorNotificationEmailServerConfiguration", "SetMonitorNotificationEmailServerConfiguration", context =>
            {
                var server = MonitorNotificationEmailServerConfiguration.Copy(configuration);
                // The stored password is always replaced: a null password leaves EncryptedPassword
                // null.
                server.EncryptedPassword = Encrypt(password);
                Store(context, server, server.Id == 0);
                result = new MonitorNotificationEmailServerConfiguration(server);
                return Done();
            });
            updatedConfiguration = result;
            return record;
        }

        public ReturnRecord SetMonitorNotificationSnmpServerConfiguration(out MonitorNotificationSnmpServerConfiguration updatedConfiguration, MonitorNotificationSnmpServerConfiguration configuration, char[] authPassword, char[] privPassword)
        {
            MonitorNotificationSnmpServerConfiguration result = null;
            var record = this.Checked("SetMonitorNotificationSnmpServerConfiguration", "SetMonitorNotificationSnmpServerConfiguration", context =>
            {
                var server = MonitorNotificationSnmpServerConfiguration.Copy(configuration);
                // Both passwords are encrypted again on every call, and either becomes null when
                // passed as null.
                server.AuthPassword = Encrypt(authPassword);
                server.PrivatePassword = Encrypt(privPassword);
                Store(context, server, server.Id == 0);
                result = new MonitorNotificationSnmpServerConfiguration(server);
                return Done();
            });
            updatedConfiguration = result;
            return record;
        }

        /// <summary>A test mail to each address through NotificationHelper's mail path, from the configuration given.</summary>
        public ReturnRecord TestMonitorNotificationEmailServerConfiguration(out bool sent, MonitorNotificationEmailServerConfiguration configuration, ICollection<string> emailAddresses, char[] password)
        {
            bool result = false;
            var record = this.Checked("TestMonitorNotificationEmailServerConfiguration", "TestMonitorNotificationEmailServerConfiguration", context =>
            {
                // The copy is never stored; it exists only to send this test mail.
                var server = MonitorNotificationEmailServerConfiguration.Copy(configuration);
                server.EncryptedPassword = Encrypt(password);
                // One email action holds every address, so a single send covers them all.
                var email = new NotificationActionEmail { ServerConfiguration = server, EmailAddresses = emailAddresses.Select(a => new NotificationEmailAddress { EmailAddress = a }).ToList() };
                var rule = new NotificationRule { Name = "TestMonitorNotificationEmailServerConfiguration" };
                // The mail client is disposed once the send returns or throws.
                using (var smtp = new SmtpClient())
                {
                    NotificationHelper.SendEmail(rule, NotificationRuleTemplateProvider.GetRuleTemplate(rule), new Notification(), smtp, new[] { email }, context);
                }

                // Set only after SendEmail returns without throwing.
                result = true;
                return Done();
            });
            sent = result;
            return record;
        }

        public ReturnRecord GetMonitorNotificationEmailServerConfiguration(out ICollection<MonitorNotificationEmailServerConfiguration> configurations, long? id)
        {
            ICollection<MonitorNotificationEmailServerConfiguration> result = null;
            var record = this.Checked("GetMonitorNotificationEmailServerConfiguration", "GetMonitorNotificationEmailServerConfiguration", context =>
            {
                // A null id returns every email server configuration.
                result = context.NotificationEmailServerConfigurations.Where(c => id == null || c.Id == id).ToList().Select(c => new MonitorNotificationEmailServerConfiguration(c)).ToList();
                return Done();
            });
            configurations = result;
            return record;
        }

        public ReturnRecord GetMonitorNotificationSnmpServerConfiguration(out ICollection<MonitorNotificationSnmpServerConfiguration> configurations, long? id)
        {
            ICollection<MonitorNotificationSnmpServerConfiguration> result = null;
            var record = this.Checked("GetMonitorNotificationSnmpServerConfiguration", "GetMonitorNotificationSnmpServerConfiguration", context =>
            {
                // A null id returns every SNMP server configuration.
                result = context.NotificationSnmpConfigurations.Where(c => id == null || c.Id == id).ToList().Select(c => new MonitorNotificationSnmpServerConfiguration(c)).ToList();
                return Done();
            });
            configurations = result;
            return record;
        }

        public ReturnRecord DeleteProbeRuleConfig(int? id, ICollection<int> ids)
        {
            // The ids from both arguments are joined into one list; a repeated id does not change
            // which rows match.
            var all = (ids ?? new int[0]).Concat(id.HasValue ? new[] { id.Value } : new int[0]).ToList();
            // A null operation name means Checked demands no permission here; the same holds for
            // the other probe and analytics calls.
            return this.Checked("DeleteProbeRuleConfig", null, context =>
            {
                // The rule's application, desktop and endpoint links are marked for removal before
                // the rules themselves. All of this is saved only by Remove's SaveChanges, so
                // nothing is deleted when no rule matches.
                context.ProbeRuleApplications.RemoveRange(context.ProbeRuleApplications.Where(a => all.Contains(a.RuleId)));
                context.ProbeRuleDesktop.RemoveRange(context.ProbeRuleDesktop.Where(d => all.Contains(d.RuleId)));
                context.ProbeRuleEndpoints.RemoveRange(context.ProbeRuleEndpoints.Where(e => all.Contains(e.RuleId)));
                return Remove(context, context.ProbeRules.Where(r => all.Contains(r.Id)));
            });
        }

        /// <summary>The rule with the applications it probes and the endpoints that run it.</summary>
        public ReturnRecord SetProbeRuleConfig(MonitorProbeConfiguration configuration)
        {
            return this.Checked("SetProbeRuleConfig", null, context =>
            {
                // StoreRule saves the rule and queues its endpoint links. The application links
                // are then replaced as a whole, and the one SaveChanges below commits both sets of
                // links.
                var rule = StoreRule(context, configuration.Id, configuration.Name, configuration.EmailAddress, configuration.ExecutionTime, configuration.EndPointIds);
                context.ProbeRuleApplications.RemoveRange(context.ProbeRuleApplications.Where(a => a.RuleId == rule.Id));
                // A null ApplicationIds leaves the rule with no applications.
                context.ProbeRuleApplications.AddRange((configuration.ApplicationIds ?? new Guid[0]).Select(a => new ProbeRuleApplication { RuleId = rule.Id, ApplicationId = a }));
                context.SaveChanges();
                return Done();
            });
        }

        public ReturnRecord SetDesktopProbeRuleConfig(MonitorDesktopProbeConfiguration configuration)
        {
            return this.Checked("SetDesktopProbeRuleConfig", null, context =>
            {
                var rule = StoreRule(context, configuration.Id, configuration.Name, configuration.EmailAddress, configuration.ExecutionTime, configuration.EndPointIds);
                context.ProbeRuleDesktop.RemoveRange(context.ProbeRuleDesktop.Where(d => d.RuleId == rule.Id));
                // Desktop links are replaced as a whole with each desktop's group UUID; null
                // Desktops leaves none.
                context.ProbeRuleDesktop.AddRange((configuration.Desktops ?? new DesktopProbe[0]).Select(d => new ProbeRuleDesktop { RuleId = rule.Id, DesktopId = d.DesktopGroupUuid }));
                context.SaveChanges();
                return Done();
            });
        }

        /// <summary>The endpoint (found by name, else added) with its version and last activity; its id is returned.</summary>
        public ReturnRecord UpdateProbeEndPointStatus(out int endPointId, MonitorEndPointStatus endPointStatus)
        {
            int result = 0;
            var record = this.Checked("UpdateProbeEndPointStatus", null, context =>
            {
                // An endpoint matches by Id or by client name, so a status with Id 0 and a known
                // name updates the row with that name.
                var endPoint = context.ProbeEndpoints.FirstOrDefault(e => e.Id == endPointStatus.Id || e.ClientName == endPointStatus.Name);
                if (endPoint == null)
                {
                    // A new endpoint gets its Id from the database on the SaveChanges below.
                    endPoint = context.ProbeEndpoints.Add(new ProbeEndPoint { ClientName = endPointStatus.Name });
                }

                endPoint.Version = endPointStatus.Version;
                endPoint.LastActivity = endPointStatus.LastActivity;
                context.SaveChanges();
                // Read after SaveChanges, so a newly added endpoint returns its assigned Id.
                result = endPoint.Id;
                return Done();
            });
            endPointId = result;
            return record;
        }

        public ReturnRecord UpdateProbeResult(MonitorProbeResult probeResult)
        {
            return this.Checked("UpdateProbeResult", null, context =>
            {
                // The log is saved first so that its Id exists for the stage results to point to.
                var log = context.ProbeLogs.Add(new ProbeLog { RuleId = probeResult.RuleId, EndPointId = probeResult.EndPointId, ApplicationId = probeResult.ApplicationId, UserName = probeResult.UserName, ProbeStartTime = probeResult.ProbeStartTime, PendingSessionMapping = probeResult.PendingSessionMapping, ProbeLogResult = probeResult.FinalResult, CreatedDate = DateTime.UtcNow });
                context.SaveChanges();
                // Stages maps each stage name to its stage id; Single throws when a name matches
                // no stage or several, and then no stage results are stored while the log row
                // already is.
                context.ProbeResults.AddRange(Stages(context, probeResult.StageResults).Select(s => new ProbeResult { ProbeLogId = log.Id, StageId = s.Item1, StageResult = s.Item2.Result, StageLog = s.Item2.StageLog, StageTimeTaken = s.Item2.TimeTaken, CreatedDate = DateTime.UtcNow }));
                context.SaveChanges();
                return Done();
            });
        }

        public ReturnRecord UpdateDesktopProbeResult(MonitorDesktopProbeResult probeResult)
        {
            return this.Checked("UpdateDesktopProbeResult", null, context =>
            {
                // DesktopBrokerId is parsed as a Guid here; a string that is not a Guid throws
                // before anything is added.
                var log = context.ProbeLogDesktop.Add(new ProbeLogDesktop { RuleId = probeResult.RuleId, EndPointId = probeResult.EndPointId, DesktopId = new Guid(probeResult.DesktopBrokerId), UserName = probeResult.UserName, ProbeStartTime = probeResult.ProbeStartTime, PendingSessionMapping = probeResult.PendingSessionMapping, ProbeLogResult = probeResult.FinalResult, CreatedDate = DateTime.UtcNow });
                context.SaveChanges();
                context.ProbeResultDesktop.AddRange(Stages(context, probeResult.StageResults).Select(s => new ProbeResultDesktop { ProbeLogId = log.Id, StageId = s.Item1, StageResult = s.Item2.Result, StageLog = s.Item2.StageLog, StageTimeTaken = s.Item2.TimeTaken, CreatedDate = DateTime.UtcNow }));
                context.SaveChanges();
                return Done();
            });
        }

        /// <summary>The analytics settings, each under its ServiceConfigurationType; the private key encrypted.</summary>
        public ReturnRecord SaveCloudConfiguration(out bool isSuccessful, AnalyticsConfigurations configurations)
        {
            bool result = false;
            var record = this.Checked("SaveCloudConfiguration", null, context =>
            {
                // Each value is stored under its enum member's name. Absent URLs become null
                // values, and the private key is encrypted by Encrypt.
                var values = new Dictionary<ServiceConfigurationType, string>
                {
                    { ServiceConfigurationType.AnalyticsCustomerId, configurations.CloudCustomerId },
                    { ServiceConfigurationType.AnalyticsCustomerName, configurations.CloudCustomerName },
                    { ServiceConfigurationType.AnalyticsUserName, configurations.CloudLogOnUserName },
                    { ServiceConfigurationType.AnalyticsServiceName, configurations.AnalyticsServiceName },
                    { ServiceConfigurationType.AnalyticsServiceInstanceId, configurations.ServiceInstanceId.ToString() },
                    { ServiceConfigurationType.AnalyticsServiceEncryptedPrivateKey, Encrypt(configurations.ServicePrivateKey) },
                    { ServiceConfigurationType.ServiceStateEndpoint, configurations.ServiceStateUrl?.ToString() },
                    { ServiceConfigurationType.DirectoryServiceEndpoint, configurations.DirectoryServiceUrl?.ToString() },
                    { ServiceConfigurationType.RoutingTemplateUrl, configurations.RoutingTemplateUrl },
                };
                // Existing rows with these names are removed in the same SaveChanges as the new
                // rows are added, so each setting ends with exactly one row.
                RemoveCloudConfiguration(context, values.Keys);
                context.ServiceConfigurations.AddRange(values.Select(v => new ServiceConfiguration { Name = v.Key.ToString(), Value = v.Value }));
                context.SaveChanges();
                result = true;
                return Done();
            });
            isSuccessful = result;
            return record;
        }

        public ReturnRecord FetchCloudConfiguration(out ConfiguredCloudCustomerDetails returnedConfigurations)
        {
            ConfiguredCloudCustomerDetails result = null;
            var record = this.Checked("FetchCloudConfiguration", null, context =>
            {
                // The fetcher reads the stored values itself rather than through this context,
                // with null as the default for a setting that is missing.
                var fetcher = new DatabaseCloudConfigurationFetcher();
                result = new ConfiguredCloudCustomerDetails
                {
                    CloudCustomerId = fetcher.GetStringValue(ServiceConfigurationType.AnalyticsCustomerId, null),
                    CloudCustomerName = fetcher.GetStringValue(ServiceConfigurationType.AnalyticsCustomerName, null),
                    CloudCustomerUserName = fetcher.GetStringValue(ServiceConfigurationType.AnalyticsUserName, null),
                };
                return Done();
            });
            returnedConfigurations = result;
            return record;
        }

        /// <summary>The analytics service is told the site disconnects (AnalyticsServiceHelper), then the settings go.</summary>
        public ReturnRecord DeleteCloudConfiguration(out bool isSuccessful)
        {
            bool result = false;
            var record = this.Checked("DeleteCloudConfiguration", null, context =>
            {
                // The analytics service is told first; if that call throws, the settings stay
                // stored.
                new AnalyticsServiceHelper().SendConfigDeletionState(null);
                // Rows named after every ServiceConfigurationType member are removed, not only the
                // ones SaveCloudConfiguration writes.
                RemoveCloudConfiguration(context, Enum.GetValues(typeof(ServiceConfigurationType)).Cast<ServiceConfigurationType>());
                context.SaveChanges();
                result = true;
                return Done();
            });
            isSuccessful = result;
            return record;
        }

        /// <summary>The analytics service's state of the site, as AnalyticsServiceHelper asks it: the days until its token expires.</summary>
        public ReturnRecord GetConfigurationStatus(out int daysToTokenExpiry)
        {
            int result = 0;
            var record = this.Checked("GetConfigurationStatus", null, context =>
            {
                // Only DaysToExpiration of the status is returned; the context is not used.
                result = AnalyticsServiceHelper.CheckServiceStatus(null).DaysToExpiration;
                return Done();
            });
            daysToTokenExpiry = result;
            return record;
        }

        /// <summary>The features that the Configuration Service enables are stored in the site database (IMonitorDalBase).</summary>
        public ReturnRecord ResetEnabledFeatures()
        {
            return this.CheckedCall("ResetEnabledFeatures", () =>
            {
                // Needs the ResetEnabledFeatures permission.
                this.admin.DemandPermission("ResetEnabledFeatures");
                // The feature list is asked from the inter-service client built on the resolved
                // inter-service manager.
                var features = new Obrotro.InterService.Ccs.FeatureChecksApiClient(TypeResolver<Fma.Sdk.InterServiceManager.IInterServiceManager>.Instance).GetEnabledFeatures();
                ((MonitorLogic)this.logic).Dal.UpdateEnabledFeatures(out ReturnRecord record, features);
                // A null record from UpdateEnabledFeatures counts as success.
                return record ?? Done();
            });
        }

        /// <summary>
        /// The success record every completed operation returns.
        /// </summary>
        private static ReturnRecord Done() => ReturnRecord.CreateRecord(ReturnCode.NoError);

        /// <summary>
        /// Builds the union of both id lists and both single ids as a set, so duplicates collapse.
        /// With every argument null the set is empty, and Remove then returns UnknownObject.
        /// </summary>
        private static HashSet<long> Ids(long? id, long? objectId, IEnumerable<long> ids, IEnumerable<long> objectIds)
        {
            return new HashSet<long>((ids ?? new long[0]).Concat(objectIds ?? new long[0]).Concat(new[] { id, objectId }.Where(i => i.HasValue).Select(i => i.Value)));
        }

        /// <summary>
        /// The whole entity is marked as added or modified, so every column is written, and each
        /// call saves at once.
        /// </summary>
        private static void Store<T>(DatabaseContext context, T entity, bool added) where T : class
        {
            context.Entry(entity).State = added ? EntityState.Added : EntityState.Modified;
            context.SaveChanges();
        }

        /// <summary>
        /// The matches are loaded first so that an empty match can be reported as UnknownObject.
        /// SaveChanges also commits any other change pending in the context, which the removal
        /// callers rely on.
        /// </summary>
        private static ReturnRecord Remove<T>(DatabaseContext context, IQueryable<T> entities) where T : class
        {
            var found = entities.ToList();
            if (!found.Any())
            {
                return ReturnRecord.CreateRecord(ReturnCode.UnknownObject);
            }

            context.Set<T>().RemoveRange(found);
            context.SaveChanges();
            return Done();
        }

        /// <summary>
        /// A null id inserts the rule, and SaveChanges gives it its Id before the links use it. The
        /// endpoint links are replaced but not saved here; the caller's SaveChanges commits them.
        /// </summary>
        private static ProbeRule StoreRule(DatabaseContext context, int? id, string name, string emailAddress, DateTime executionTime, ICollection<int> endPointIds)
        {
            var rule = new ProbeRule { Id = id ?? 0, Name = name, EmailAddress = emailAddress, ExecutionTime = executionTime };
            Store(context, rule, id == null);
            context.ProbeRuleEndpoints.RemoveRange(context.ProbeRuleEndpoints.Where(e => e.RuleId == rule.Id));
            context.ProbeRuleEndpoints.AddRange((endPointIds ?? new int[0]).Select(e => new ProbeRuleEndPoint { RuleId = rule.Id, EndPointId = e }));
            return rule;
        }

        /// <summary>Each stage's result with the id of its stage, found by name.</summary>
        private static IEnumerable<Tuple<int, MonitorStageResult>> Stages(DatabaseContext context, IEnumerable<MonitorStageResult> results)
        {
            // Every stage is loaded once and the names are matched in memory. A null results list
            // gives no stages.
            var stages = context.ProbeStages.ToList();
            return (results ?? new MonitorStageResult[0]).Select(r => Tuple.Create(stages.Single(s => s.Name == r.StageEnumStr).Id, r));
        }

        private static void RemoveCloudConfiguration(DatabaseContext context, IEnumerable<ServiceConfigurationType> types)
        {
            var names = types.Select(t => t.ToString()).ToList();
            // Every configuration row is loaded and filtered in memory by matching its name
            // against the enum members' names.
            context.ServiceConfigurations.RemoveRange(context.ServiceConfigurations.ToList().Where(c => names.Contains(c.Name)));
        }

        /// <summary>
        /// A null secret stays null. The characters are copied into a SecureString that is disposed
        /// after use, and the encrypted bytes KeySharing returns are stored as Base64.
        /// </summary>
        private static string Encrypt(char[] secret)
        {
            if (secret == null)
            {
                return null;
            }

            using (var secure = new SecureString())
            {
                Array.ForEach(secret, secure.AppendChar);
                return Convert.ToBase64String(KeySharing.GetInstance().EncryptSecret(secure));
            }
        }

        /// <summary>
        /// FMA's checked call of an operation on the Monitor database: the permission of its AdminOperation (none where
        /// the contract names none), then, once the service's database answers, the work over the repository's context.
        /// </summary>
        private ReturnRecord Checked(string name, string operation, Func<DatabaseContext, ReturnRecord> work)
        {
            return this.CheckedCall(name, () =>
            {
                if (operation != null)
                {
                    this.admin.DemandPermission(operation);
                }

                // The database is tested before a context opens, so an unreachable database
                // returns its own record rather than failing inside the work.
                var record = this.logic.TestDatabaseAccess();
                if (!record.IsSuccess)
                {
                    return record;
                }

                // One context per call, disposed after the work, so tracked entities and unsaved
                // changes never outlive the call.
                using (var context = new DatabaseContext())
                {
                    return work(context);
                }
            });
        }
    }
}
