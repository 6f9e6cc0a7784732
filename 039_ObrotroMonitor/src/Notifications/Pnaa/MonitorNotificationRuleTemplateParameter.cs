/*
 * Holds two data-contract snapshots that pass rule template data as plain serializable values. The
 * enum element copies one IRuleTemplateParameterEnumElement with its name and description already
 * resolved for a single culture. The source definition copies an INotificationSourceDefinition's
 * id, its reference name and its parameter mappings.
 */
using System;
using System.Globalization;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Notifications.Interfaces;
using IParameter = Obrotro.Monitor.Notifications.Interfaces.IRuleTemplateParameter;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Notifications.Pnaa
{
    [DataContract]
    public class MonitorNotificationRuleTemplateParameterEnumElement
    {
        public MonitorNotificationRuleTemplateParameterEnumElement(
            CultureInfo culture,
            IRuleTemplateParameterEnumElement source)
        {
            Id = source.Id;
            CultureName = culture.Name;
            // Name and Description are fixed at construction for the given culture. Changing
            // CultureName later does not resolve them again, and a source with no text for that
            // culture leaves them as whatever the source returns.
            Name = source.GetName(culture);
            Description = source.GetDescription(culture);
            Value = source.Value;
            ValueType = source.ValueType;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string CultureName { get; set; }

        private string _name;

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _description;

        [DataMember]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [DataMember]
        public RuleTemplateParameterValueType ValueType { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// This class represents a serializable copy of a <see cref="INotificationSourceDefinition"/>.
    /// </summary>
    [DataContract]
    public class MonitorNotificationSourceDefinition
    {
        public MonitorNotificationSourceDefinition(
            INotificationSourceDefinition notificationSourceDefinition)
        {
            Id = notificationSourceDefinition.Id;
            // Only the reference's FullName string is kept, so the snapshot carries a name rather
            // than the referenced object.
            Reference = notificationSourceDefinition.Reference.FullName;
            Parameters = new System.Collections.Generic.List<Model.Notifications.Interfaces.ParameterMapping>();
            // Each source parameter becomes a new ParameterMapping of its SourceId and TargetId,
            // in enumeration order; a null Parameters collection makes this loop throw.
            foreach (var parameter in notificationSourceDefinition.Parameters)
            {
                Parameters.Add(new Model.Notifications.Interfaces.ParameterMapping(parameter.SourceId,parameter.TargetId));
            }
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Reference { get; set; }

        [DataMember]
        public System.Collections.Generic.ICollection<Model.Notifications.Interfaces.ParameterMapping> Parameters { get; set; }
    }
}
