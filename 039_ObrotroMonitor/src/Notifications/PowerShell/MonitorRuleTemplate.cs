/*
 * Presents a rule template in a culture-specific, serializable form. The culture constructor
 * resolves the template's name and description for the given culture and wraps each notification
 * definition and each template parameter, resolving parameters for the culture as well. It also
 * copies the target types and the three timing spans, and records the culture's name. The
 * parameterless constructor leaves every collection null until a setter runs. The TargetTypes and
 * Notifications setters copy what they are given into new lists, while the TemplateParameters
 * setter keeps the very collection it is given.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Pnaa;
    using Obrotro.Monitor.Notifications.Interfaces;

    /// <summary>
    /// Monitor Rule Template
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorRuleTemplate
    {
        /// <summary>
        /// Backing fields for TemplateName and TemplateDescription. The culture constructor writes
        /// them directly, not through the setters.
        /// </summary>
        private string _templateName;
        private string _templateDescription;

        /// <summary>
        /// Backing lists for Notifications and TargetTypes. Their setters always store a new List.
        /// </summary>
        private List<MonitorNotificationDefinition> _notifications;
        private List<ConditionTargetType> _targetTypes;
        /// <summary>
        /// Backing field for TemplateParameters, stored exactly as given.
        /// </summary>
        private ICollection<MonitorRuleTemplateParameter> _templateParameters;

        public MonitorRuleTemplate()
        {
        }

        public MonitorRuleTemplate(CultureInfo culture, IRuleTemplate sourceTemplate)
        {
            Id = sourceTemplate.Id;
            // Name and description are resolved once, here. Changing CultureName later does not
            // resolve them again.
            this._templateName = sourceTemplate.GetTemplateName(culture);
            this._templateDescription = sourceTemplate.GetTemplateDescription(culture);
            // Goes through the Notifications setter, which copies the list once more. Null source
            // notifications give an empty list.
            this.Notifications = new List<MonitorNotificationDefinition>((sourceTemplate.Notifications != null) ? sourceTemplate.Notifications.Select(x => new MonitorNotificationDefinition(x)) : new List<MonitorNotificationDefinition>());
            // A null source list gives an empty list, so this constructor never leaves TargetTypes
            // null.
            this.TargetTypes = new List<ConditionTargetType>(sourceTemplate.TargetTypes ?? new List<ConditionTargetType>());
            // CultureName has no DataMember, so it is not serialized with the template.
            this.CultureName = culture.Name;
            // There is no null fallback here: a null TemplateParameters dictionary on the source
            // throws. Each parameter is resolved for the culture by MonitorRuleTemplateParameter.
            this._templateParameters = new System.Collections.ObjectModel.Collection<MonitorRuleTemplateParameter>(sourceTemplate.TemplateParameters.Values.Select(x => new MonitorRuleTemplateParameter(culture, x)).ToList());

            // The three spans are copied as they are, with no check on their values.
            this.Frequency = sourceTemplate.Frequency;
            this.DefaultRenotificationPeriod = sourceTemplate.DefaultRenotificationPeriod;
            this.DefaultRequiredConditionDuration = sourceTemplate.DefaultRequiredConditionDuration;
        }

        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets CultureName.
        /// </summary>
        public string CultureName { get; set; }

        /// <summary>
        /// Gets or sets TemplateName.
        /// </summary>
        [DataMember]
        public string TemplateName
        {
            get
            {
                return this._templateName;
            }

            set
            {
                this._templateName = value;
            }
        }

        /// <summary>
        /// Gets or sets TemplateDescription.
        /// </summary>
        [DataMember]
        public string TemplateDescription
        {
            get
            {
                return this._templateDescription;
            }

            set
            {
                this._templateDescription = value;
            }
        }

        /// <summary>
        /// Gets or sets TargetTypes.
        /// </summary>
        [DataMember]
        public ICollection<ConditionTargetType> TargetTypes
        {
            get
            {
                return this._targetTypes;
            }

            set
            {
                // Copies the given items, so later changes to the caller's collection do not reach
                // this template. A null value throws ArgumentNullException from the List
                // constructor.
                this._targetTypes = new List<ConditionTargetType>((value));
            }
        }

        /// <summary>
        /// Gets or sets TemplateParameters.
        /// </summary>
        [DataMember]
        public ICollection<MonitorRuleTemplateParameter> TemplateParameters
        {
            get
            {
                return this._templateParameters;
            }

            set
            {
                // Keeps the given collection itself, so the caller and this template share it and
                // null is accepted.
                this._templateParameters = value;
            }
        }

        /// <summary>
        /// Gets or sets notifications
        /// </summary>
        [DataMember]
        public ICollection<MonitorNotificationDefinition> Notifications
        {
            get
            {
                return this._notifications;
            }

            set
            {
                // Copies the given items like TargetTypes. A null value throws
                // ArgumentNullException.
                this._notifications = new List<MonitorNotificationDefinition>((value));
            }
        }

        [DataMember]
        public TimeSpan Frequency { get; set; }

        [DataMember]
        public TimeSpan DefaultRequiredConditionDuration { get; set; }

        [DataMember]
        public TimeSpan DefaultRenotificationPeriod { get; set; }

        /// <summary>
        /// Set by neither constructor, so it stays null unless assigned or deserialized.
        /// </summary>
        [DataMember]
        public MonitorNotificationRuleAction RuleAction { get; set; }
    }
}
