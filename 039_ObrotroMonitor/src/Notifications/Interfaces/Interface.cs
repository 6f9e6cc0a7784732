/*
 * Declares the contracts for notification rule templates and the rules built from them. A template
 * provider holds templates and looks one up by id. Each template carries a localized name and
 * description, target types, named parameters typed by RuleTemplateParameterValueType, and
 * notification definitions that tie a condition to its source. An instantiated-rule provider
 * refers to a template provider, exposes the current rules, and declares added, removed and
 * modified events beside Broadcast methods that each take a list of 64-bit rule ids.
 */
using Obrotro.Monitor.Model.Notifications.Interfaces;
using Obrotro.Monitor.Model.Pnaa;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Notifications.Interfaces
{
    public interface IRuleTemplateProvider
    {
        void CompleteInitialization();
        ICollection<IRuleTemplate> RuleTemplates { get; set; }
        IRuleTemplate GetRuleTemplate(string id);
    }

    public enum RuleTemplateParameterValueType
    {
        Unknown, Int32, UInt32, Int64, UInt64, Float, Double, String, Uuid, Date, TimeSpan, Enum
    }
    
    public interface IRuleTemplateParameter
    {
        string Id { get; set; }
        /// <summary>
        /// Localized text is reached both through methods that take a CultureInfo and through the
        /// culture-free Name and Description properties.
        /// </summary>
        CultureInfo CurrentCulture {get; set; }
        string GetName(CultureInfo cultureName);
        string Name { get; }
        string GetDescription(CultureInfo cultureName);
        string Description { get; }
        RuleTemplateParameterValueType ValueType { get; set; }
        /// <summary>
        /// EnumElements holds the choices for a parameter, and each element carries its own
        /// ValueType and a string Value.
        /// </summary>
        ICollection<IRuleTemplateParameterEnumElement> EnumElements { get; set; }
        /// <summary>
        /// DefaultValue is a string whatever ValueType says.
        /// </summary>
        string DefaultValue { get; set; }

        /// <summary>
        /// Units is a collection of LocalizedString, and GetUnits takes a CultureInfo.
        /// </summary>
        ICollection<LocalizedString> Units { get; set; }
        string GetUnits(CultureInfo cultureInfo);
    }

    public interface IRuleTemplateParameterEnumElement
    {
        string Id { get; set; }
        CultureInfo CurrentCulture { get; set; }
        String GetName(CultureInfo cultureName);
        String Name { get; }
        string GetDescription(CultureInfo cultureName);
        string Description { get; }
        RuleTemplateParameterValueType ValueType { get; set; }
        string Value { get; set; }
    }

    public interface INotificationSourceDefinition
    {
        string Id { get; set; }
        /// <summary>
        /// Reference holds a System.Type, not an instance of it.
        /// </summary>
        Type Reference { get; set; }
        ICollection<ParameterMapping> Parameters { get; set; }
    }

    public interface INotificationConditionDefinition
    {
        string Id { get; set; }
        Type Reference { get; set; }
        /// <summary>
        /// DataMember marks three of the condition's five members, while Id and Reference carry
        /// none.
        /// </summary>
        [DataMember]
        ICollection<ParameterMapping> Parameters { get; set; }

        [DataMember]
        string Operation { get; set; }

        /// <summary>
        /// The source is nested inside the condition, so a notification reaches its source through
        /// Condition.
        /// </summary>
        [DataMember]
        INotificationSourceDefinition Source { get; set; }
    }

    public interface INotificationDefinition
    {
        int Priority { get; set; }
        INotificationConditionDefinition Condition { get; set; }
    }
    public enum ConditionTargetType
    {        
        /// <summary>
        /// Unknown is 0, the value an unset target type holds.
        /// </summary>
        Unknown, Site, Controller, DesktopGroup, Catalog, RdsWorker, Vdi, User
    }

    public interface IRuleTemplate
    {
        string Id { get; set; }
        CultureInfo CurrentCulture { get; set; }
        string TemplateName { get; }
        String GetTemplateName(CultureInfo cultureName);
        string TemplateDescription { get; }
        string GetTemplateDescription(CultureInfo cultureName);
        ICollection<ConditionTargetType> TargetTypes { get; set; }
        /// <summary>
        /// Parameters are keyed by string.
        /// </summary>
        IDictionary<string, IRuleTemplateParameter> TemplateParameters { get; set; }
        ICollection<INotificationDefinition> Notifications { get; set; }
        TimeSpan Frequency { get; set; }
        TimeSpan DefaultRequiredConditionDuration { get; set; }
        TimeSpan DefaultRenotificationPeriod { get; set; }
    }

    public interface IInstantiatedRuleProvider
    {
        void CompleteInitialization();
        void Refresh();

        IRuleTemplateProvider RuleTemplateProvider { get; set; }
        /// <summary>
        /// Rules are held as NotificationRule objects, while the events and Broadcast methods name
        /// rules by Int64 ids.
        /// </summary>
        ICollection<NotificationRule> InstantiatedRules { get; set; }
        event EventHandler<InstantiatedRuleChangeEventArgs> InstantiatedRulesAdded;
        event EventHandler<InstantiatedRuleChangeEventArgs> InstantiatedRulesRemoved;
        event EventHandler<InstantiatedRuleChangeEventArgs> InstantiatedRulesModified;
        void BroadcastInstantiatedRulesAdded(List<Int64> ruleIds);
        void BroadcastInstantiatedRulesModified(List<Int64> ruleIds);
        void BroadcastInstantiatedRulesRemoved(List<Int64> ruleIds);
    }
}
