using System;
using System.Collections.Generic;
using System.ServiceModel;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Fma.Sdk.ServiceCore.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Notifications;
using Obrotro.Monitor.Notifications.PowerShell;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Model.Apm;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Interface for the Monitor service
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(String[]))]
    [ServiceKnownType(typeof(ServiceState))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Model.Enums.NotificationRuleParameterType))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Model.Enums.NotificationRuleActionType))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Model.Enums.NotificationGroupState))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorRuleTemplate))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationConditionDefinition))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorParameterMapping))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationRuleTargetValue))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationDefinition))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.Pnaa.MonitorNotificationSourceDefinition))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationRule))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationRuleGroup))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationRuleParameter))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationRuleTarget))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationRuleAction))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationActionEmail))]
    [ServiceKnownType(typeof(Obrotro.Monitor.Notifications.PowerShell.MonitorNotificationEmailServerConfiguration))]
    [ServiceKnownType(typeof(MonitorRuleTemplateParameter))]
    [ServiceKnownType(typeof(Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.Service))]
    public interface IMonitor : ICommonCmdlets, ICommonGet, IDataStore, IManagement, IMultipleDataStore, IRegistration
    {
        /// <summary>
        /// Gets the configuration settings.
        /// </summary>
        /// <param name="config">The returned configuration.</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [AdminOperation(Name = "GetConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord GetConfigurationSettings(out MonitorConfiguration config);

        /// <summary>
        /// Sets the given configuration settings to the service state
        /// </summary>
        /// <param name="config">The set of settings to be changed</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [AdminOperation(Name = "SetConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord SetConfigurationSettings(Dictionary<string, string> config, Guid? loggingId);

        /// <summary>
        /// Gets a list of Notification Rules
        /// </summary>
        /// <param name="returnedRules">A list of the Notification Rules (out to client)</param>
        /// <param name="id">The id of the rule to search for</param>
        /// <param name="ids">An optional list of Ids.</param>
        /// <param name="cultureName">The culture name to localise the results for.</param>
        /// <param name="templateId">Id of the template to search for.</param>
        /// <param name="monitorRuleTemplate">Return records only for the provided rule template.</param>
        /// <returns>Return record indicating success or the occurred error.</returns>
        [OperationContract]
        [AdminOperation(Name = "GetNotificationRule", Demand = true)]
        ReturnRecord GetMonitorNotificationRule(
            out ICollection<MonitorNotificationRule> returnedRules,
            long? id,
            ICollection<long> ids,
            String cultureName,
            string templateId,
            MonitorRuleTemplate monitorRuleTemplate);

        /// <summary>
        /// Sets a list of given Notification Rules
        /// </summary>
        /// <param name="updatedRule">The updated Notification Rule (out to client)</param>
        /// <param name="monitorNotificationRule">The list of Notification Rules to set</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [AdminOperation(Name = "SetNotificationRule", Demand = true)]
        [OperationContract]
        ReturnRecord SetMonitorNotificationRule(out MonitorNotificationRule updatedRule, MonitorNotificationRule monitorNotificationRule);

        /// <summary>
        /// Removes a Notification Rule
        /// </summary>
        /// <param name="id">The id of the Rule to remove.</param>
        /// <param name="rule">The Rule to remove.</param>
        /// <param name="ids">An optional array of Ids.</param>
        /// <param name="rules">An optional array of Rules.</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [OperationContract]
        [AdminOperation(Name = "RemoveNotificationRule", Demand = true)]
        ReturnRecord RemoveMonitorNotificationRule(
            long? id,
            MonitorNotificationRule rule,
            long[] ids,
            MonitorNotificationRule[] rules);

        /// <summary>
        /// Removes a Notification Rule Action
        /// </summary>
        /// <param name="id">The id of the Notification Rule Action to remove.</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [AdminOperation(Name = "RemoveNotificationRuleAction", Demand = true)]
        [OperationContract]
        ReturnRecord RemoveMonitorNotificationRuleAction(long id);

        /// <summary>
        /// Marks the given objects as dismissed
        /// </summary>
        /// <param name="id">Database ID for the rule to dismiss, null will indicate a system rule.</param>
        /// <param name="notificationRule">The rule object to dismiss.</param>
        /// <param name="priority">Priority of the rule to dismiss.</param>
        /// <param name="priorities">List of priorities of the rules to dismiss.</param>
        /// <param name="priorityString">The priority so as to identify a rule to dismiss by severity.</param>
        /// <param name="priorityStrings">The list of priorities so as to identify the rules to dismiss by severity.</param>
        /// <param name="revive">Indicate if to revive (back to healthy state) or to just dismiss.</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [AdminOperation(Name = "DismissNotificationRule", Demand = true)]
        [OperationContract]
        ReturnRecord DismissMonitorNotificationRule(
            long? id,
            NotificationRule notificationRule,
            long? priority,
            ICollection<int> priorities,
            string priorityString,
            ICollection<string> priorityStrings,
            bool? revive);

        /// <summary>
        /// Gets a list of Notification Rule Actions
        /// </summary>
        /// <param name="actions">A list of the Notification Rule Actions (out to client)</param>
        /// <param name="id">The id of the Notification Rule Action to search for</param>
        /// <returns>Return record indicating success or the occurred error</returns>
        [AdminOperation(Name = "GetNotificationAction", Demand = true)]
        [OperationContract]
        ReturnRecord GetMonitorNotificationAction(out ICollection<MonitorNotificationRuleAction> actions, long? id);

        /// <summary>
        /// Gets a list of notification groups.
        /// </summary>
        /// <param name="monitorRuleGroups">Output filled with the notification groups.</param>
        /// <param name="cultureName">The culture name to localise the results for.</param>
        /// <param name="id">Filter on the Id of the notification group.</param>
        /// <param name="ids">Id list for the notification groups.</param>
        /// <param name="name">Filter on the name of a group.</param>
        /// <param name="excludeSystemAlerts">Filter on system alerts.</param>
        /// <returns>Result from the call.</returns>
        [OperationContract]
        [AdminOperation(Name = "GetNotificationRuleGroup", Demand = true)]
        ReturnRecord GetMonitorNotificationRuleGroup(
            out ICollection<MonitorNotificationRuleGroup> monitorRuleGroups,
            String cultureName,
            long? id,
            ICollection<long> ids,
            string name,
            ICollection<string> excludeSystemAlerts);

        /// <summary>
        /// Gets a list of templates.
        /// </summary>
        /// <param name="monitorRuleTemplates">List of templates.</param>
        /// <param name="cultureName">Name of the culture to localise the results in.</param>
        /// <param name="id">Filter on the Id of the template.</param>
        /// <param name="targetType">Filter on the target type of the template.</param>
        /// <returns>Result from the call.</returns>
        [AdminOperation(Name = "GetNotificationRuleTemplate", Demand = true)]
        [OperationContract]
        ReturnRecord GetMonitorNotificationRuleTemplate(
            out ICollection<MonitorRuleTemplate> monitorRuleTemplates,
            String cultureName,
            string id,
            string targetType);

        /// <summary>
        /// Sets email configuration for a notification action.
        /// </summary>
        /// <param name="updatedMonitorNotificationActionEmail">The returned notification action email.</param>
        /// <param name="monitorNotificationActionEmail">The notification action email to update.</param>
        /// <returns>Result from the call.</returns>
        [AdminOperation(Name = "SetNotificationActionEmail", Demand = true)]
        [OperationContract]
        ReturnRecord SetMonitorNotificationActionEmail(
            out MonitorNotificationActionEmail updatedMonitorNotificationActionEmail,
            MonitorNotificationActionEmail monitorNotificationActionEmail);

        /// <summary>
        /// Remove / Disable a notification rule based group.
        /// </summary>
        /// <param name="ruleId">Database Id of a rule that is a notification group.</param>
        /// <param name="ruleGroupId">Rule group object to remove / disable.</param>
        /// <param name="ids">Ids of rules that are notification groups.</param>
        /// <param name="ruleGroupIds">List of rule groups objects to remove / disable.</param>
        /// <param name="disableRules">Determines if to disable all the rules inside the group - or remove the group only?</param>
        /// <returns>Result returned from the call.</returns>
        [AdminOperation(Name = "RemoveNotificationRuleGroup", Demand = true)]
        [OperationContract]
        ReturnRecord RemoveMonitorNotificationRuleGroup(
            long? ruleId,
            MonitorNotificationRuleGroup ruleGroupId,
            ICollection<long> ids,
            ICollection<MonitorNotificationRuleGroup> ruleGroupIds,
            bool? disableRules);

        /// <summary>
        /// Gets email configuration for a notification action.
        /// </summary>
        /// <param name="returnedActionEmails">A list of the Notification Action Emails (out to client)</param>
        /// <param name="id">The Id of the notification action email to return.</param>
        /// <param name="ids">List of the Ids of the notification action emails to return.</param>
        /// <param name="cultureName">The language to localise the response with.</param>
        /// <returns>Result of the call.</returns>
        [AdminOperation(Name = "GetNotificationActionEmail", Demand = true)]
        [OperationContract]
        ReturnRecord GetMonitorNotificationActionEmail(
            out ICollection<MonitorNotificationActionEmail> returnedActionEmails,
            long? id,
            ICollection<long> ids,
            String cultureName);

        /// <summary>
        /// Removed the email action for a rule.
        /// </summary>
        /// <param name="id">Database Id of a notification email action.</param>
        /// <param name="ids">List of the Ids of notification email actions to remove.</param>
        /// <returns>Result of the call.</returns>
        [AdminOperation(Name = "RemoveNotificationActionEmail", Demand = true)]
        [OperationContract]
        ReturnRecord RemoveMonitorNotificationActionEmail(long? id, ICollection<long> ids);

        /// <summary>
        /// Removes a notification email server configuration
        /// </summary>
        /// <param name="id">Id of the configuration to remove.</param>
        /// <returns>Result of the call.</returns>
        [AdminOperation(Name = "RemoveNotificationEmailServerConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord RemoveMonitorNotificationEmailServerConfiguration(long id);

        /// <summary>
        /// Sets a notification rule group.
        /// </summary>
        /// <param name="returnedRuleGroups">Output - Results returned from the call.</param>
        /// <param name="monitorRuleGroups">Collection of notification rule groups.</param>
        /// <returns>Result of the call.</returns>
        [AdminOperation(Name = "SetNotificationRuleGroup", Demand = true)]
        [OperationContract]
        ReturnRecord SetMonitorNotificationRuleGroup(
            out ICollection<MonitorNotificationRuleGroup> returnedRuleGroups,
            ICollection<MonitorNotificationRuleGroup> monitorRuleGroups);

        /// <summary>
        /// Sets the email server configuration used for outgoing emails of notification servers.
        /// </summary>
        /// <param name="updatedConfiguration">Output - Populated with the returned configuration.</param>
        /// <param name="configuration">The configuration to set.</param>
        /// <param name="password">Incoming email password.</param>
        /// <returns>Results from the call.</returns>
        [AdminOperation(Name = "SetMonitorNotificationEmailServerConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord SetMonitorNotificationEmailServerConfiguration(out MonitorNotificationEmailServerConfiguration updatedConfiguration, MonitorNotificationEmailServerConfiguration configuration, char[] password);

        /// <summary>
        /// Sets the SNMP server configuration used for notifications.
        /// </summary>
        /// <param name="updatedConfiguration">Output - Populated with the returned configuration.</param>
        /// <param name="configuration">The configuration to set.</param>
        /// <param name="authPassword">Authentication Password.</param>
        /// <param name="privPassword">Privacy Password.</param>
        /// <returns>Results from the call.</returns>
        [AdminOperation(Name = "SetMonitorNotificationSnmpServerConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord SetMonitorNotificationSnmpServerConfiguration(out MonitorNotificationSnmpServerConfiguration updatedConfiguration, MonitorNotificationSnmpServerConfiguration configuration, char[] authPassword, char[] privPassword);

        /// <summary>
        /// Tests the email server configuration used for outgoing emails of notification servers.
        /// </summary>
        /// <param name="sent">Output - Indicate whether the test operation was successful.</param>
        /// <param name="configuration">The configuration to test.</param>
        /// <param name="emailAddresses">The email addressed to test.</param>
        /// <param name="password">Incoming email password.</param>
        /// <returns>Results from the call.</returns>
        [AdminOperation(Name = "TestMonitorNotificationEmailServerConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord TestMonitorNotificationEmailServerConfiguration(out bool sent, MonitorNotificationEmailServerConfiguration configuration, ICollection<string> emailAddresses, char[] password);

        /// <summary>
        /// Gets email server configuration used for outgoing emails of notification servers.
        /// </summary>
        /// <param name="configurations">Output - Populated with the email configurations.</param>
        /// <param name="id">Filter on the Id of the configuration, or null to retrieve all.</param>
        /// <returns>Results from the call.</returns>
        [AdminOperation(Name = "GetMonitorNotificationEmailServerConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord GetMonitorNotificationEmailServerConfiguration(out ICollection<MonitorNotificationEmailServerConfiguration> configurations, long? id);

        // Gets the SNMP server configurations used for notifications, as a ReturnRecord plus the
        // configurations in the out parameter. The id parameter filters on a single
        // configuration's Id.
        [AdminOperation(Name = "GetMonitorNotificationSnmpServerConfiguration", Demand = true)]
        [OperationContract]
        ReturnRecord GetMonitorNotificationSnmpServerConfiguration(out ICollection<MonitorNotificationSnmpServerConfiguration> configurations, long? id);

        /// <summary>
        /// Deletes probe rule configurations in APM Database
        /// </summary>
        /// <param name="id">Id of the configuration to delete.</param>
        /// <param name="ids">Optional list of Ids of the configurations to delete.</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord DeleteProbeRuleConfig(int? id, ICollection<int> ids);

        /// <summary>
        /// Sets configurations in APM Database
        /// </summary>
        /// <param name="configuration">APM Probe Rule Configuration</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord SetProbeRuleConfig(MonitorProbeConfiguration configuration);

        /// <summary>
        /// Updates the status of the EndPoint.
        /// </summary>
        /// <param name="endPointId">Output filled with the Id of the endpoint.</param>
        /// <param name="endPointStatus">The new status of the endpoint.</param>
        /// <returns>Results from the call.</returns>
        [OperationContract]
        ReturnRecord UpdateProbeEndPointStatus(out int endPointId, MonitorEndPointStatus endPointStatus);

        /// <summary>
        /// Save the probe result received from agent.
        /// </summary>
        /// <param name="probeResult">probe result from agent.</param>
        /// <returns>return status</returns>
        [OperationContract]
        ReturnRecord UpdateProbeResult(MonitorProbeResult probeResult);

        /// <summary>
        /// Save the desktop probe result received from agent.
        /// </summary>
        /// <param name="probeResult">desktop probe result from agent.</param>
        /// <returns>return status</returns>
        [OperationContract]
        ReturnRecord UpdateDesktopProbeResult(MonitorDesktopProbeResult probeResult);

        /// <summary>
        /// Sets configurations in APM Database
        /// </summary>
        /// <param name="configuration">APM Probe Rule Configuration</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord SetDesktopProbeRuleConfig(MonitorDesktopProbeConfiguration configuration);

        /// <summary>
        /// Save Analytics Configuration
        /// </summary>
        /// <param name="isSuccessful">Indicates success vailure of the operation. (out to client)</param>
        /// <param name="configurations">AnalyticsConfigurations with clientId, clientSecret, customerId</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord SaveCloudConfiguration(out bool isSuccessful, AnalyticsConfigurations configurations);

        /// <summary>
        /// Fetch Analytics Configuration
        /// </summary>
        /// <param name="returnedConfigurations">Out parameter to send returned set of values</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord FetchCloudConfiguration(out ConfiguredCloudCustomerDetails returnedConfigurations);

        /// <summary>
        /// Delete Analytics configuration Ids
        /// </summary>
        /// <param name="isSuccessful">returns deletion is done or not</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord DeleteCloudConfiguration(out bool isSuccessful);

        /// <summary>
        /// Get Configuration Status 
        /// </summary>
        /// <param name="daysToTokenExpiry">Gives value of days to token expiry</param>
        /// <returns>Operation result</returns>
        [OperationContract]
        ReturnRecord GetConfigurationStatus(out int daysToTokenExpiry);

        /// <summary>
        /// ResetEnabledFeatures
        /// </summary>
        /// <returns>Operation result</returns>
        [OperationContract]
        [AdminOperation(Name = "ResetEnabledFeatures", Demand = true)]
        ReturnRecord ResetEnabledFeatures();
    }
}
