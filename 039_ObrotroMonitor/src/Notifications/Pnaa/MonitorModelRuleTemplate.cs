using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.Monitor.Notifications.Interfaces;
using IRuleTemplate = Obrotro.Monitor.Notifications.Interfaces.IRuleTemplate;
using LocalizedString = Obrotro.Monitor.Model.Pnaa.LocalizedString;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Notifications.Pnaa
{
    /// <summary>
    /// This class allows to create <see cref="IRuleTemplate"/> 
    /// that is underlying implementation for Monitor Notification Rules.
    /// </summary>
    [DataContract]
    public class MonitorModelRuleTemplate : IRuleTemplate
    {
        private TimeSpan _frequency;
        private List<LocalizedString> _templateNames;
        private List<LocalizedString> _templateDescriptions;
        private ICollection<INotificationDefinition> _notifications;
        private ICollection<ConditionTargetType> _targetTypes;
        private IDictionary<string, IRuleTemplateParameter> _templateParameters;
        private TimeSpan _reannouncementPeriod;

        public MonitorModelRuleTemplate()
        {
        }

        /// <summary>
        /// Constructs new MonitorModelRuleTemplate object
        /// </summary>
        /// <param name="id">Id property of the template</param>
        /// <param name="localizedNames">Collection of localized names</param>
        /// <param name="localizedDescriptions">Collection of localized descriptions</param>
        /// <param name="frequency">Frequency property value</param>
        /// <param name="reannouncementPeriod">Reannouncement period</param>
        /// <param name="notifications">Notifications associated with template</param>
        /// <param name="targetTypes">List of target types (indicates, what type of entity will be set as an input of this template)</param>
        /// <param name="parameters">List of the notification template parameters</param>
        public MonitorModelRuleTemplate(
            string id,
            ICollection<LocalizedString> localizedNames,
            ICollection<LocalizedString> localizedDescriptions,
            int frequency,
            int reannouncementPeriod,
            ICollection<INotificationDefinition> notifications,
            ICollection<ConditionTargetType> targetTypes,
            ICollection<IRuleTemplateParameter> parameters
            )
        {
            // The int arguments are seconds, so 90 gives a Frequency of 1 minute 30 seconds.
            _frequency = TimeSpan.FromSeconds(frequency);
            _reannouncementPeriod = TimeSpan.FromSeconds(reannouncementPeriod);

            Id = id;
            // Each collection is copied, so the caller's collections can change afterwards without
            // affecting the template.
            _templateNames = new List<LocalizedString>(localizedNames);
            _templateDescriptions = new List<LocalizedString>(localizedDescriptions);
            _notifications = new List<INotificationDefinition>(notifications);
            _targetTypes = new List<ConditionTargetType>(targetTypes);
            // The display culture is captured here; the parameterless constructor leaves it null,
            // so TemplateName then throws until CurrentCulture is set.
            CurrentCulture = CultureInfo.CurrentUICulture;
            // ToDictionary throws on two parameters with the same Id, so parameter ids must be
            // unique within a template.
            _templateParameters = parameters.ToDictionary(x => x.Id);
        }

        public string Id { get; set; }

        /// <summary>
        /// Current culture used for display information.
        /// </summary>
        public CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// Gets template name for the specified culture
        /// </summary>
        /// <param name="cultureName">Culture specification</param>
        public string GetTemplateName(CultureInfo cultureName)
        {
            // Culture names are compared exactly and case-sensitively here, unlike the parameter
            // classes; no match gives null, with no fallback to a parent or neutral culture.
            return _templateNames
                .Where(x => x.CultureName == cultureName.Name)
                .Select(x => x.LocalizedResource)
                .FirstOrDefault();
        }

        public string TemplateName
        {
            get { return GetTemplateName(CurrentCulture); }
        }

        /// <summary>
        /// Gets a localized template description.
        /// </summary>
        /// <param name="cultureName">The culture.</param>
        public string GetTemplateDescription(CultureInfo cultureName)
        {
            return _templateDescriptions
                .Where(x => x.CultureName == cultureName.Name)
                .Select(x => x.LocalizedResource)
                .FirstOrDefault();
        }

        public string TemplateDescription
        {
            get { return GetTemplateDescription(CurrentCulture); }
        }

        public ICollection<ConditionTargetType> TargetTypes
        {
            get { return _targetTypes; }
            // Setters copy the given collection, so later changes by the caller are not seen; a
            // null value throws.
            set { _targetTypes = new List<ConditionTargetType>(value); }
        }

        public IDictionary<string, IRuleTemplateParameter> TemplateParameters
        {
            get { return _templateParameters; }
            // The dictionary copy keeps the caller's keys, which need not match each parameter's
            // Id.
            set { _templateParameters = new Dictionary<string, IRuleTemplateParameter>(value); }
        }

        public ICollection<INotificationDefinition> Notifications
        {
            get { return _notifications; }
            set { _notifications = new List<INotificationDefinition>(value); }
        }

        public TimeSpan Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        }

        /// <summary>
        /// Gets or sets the default required condition duration.
        /// </summary>
        /// <value>The default required condition duration.</value>
        public TimeSpan DefaultRequiredConditionDuration { get; set; }

        /// <summary>
        /// Gets or sets the default renotification duration.
        /// </summary>
        /// <value>The default renotification duration.</value>
        public TimeSpan DefaultRenotificationPeriod
        {
            get { return _reannouncementPeriod; }
            set { _reannouncementPeriod = value; }
        }
    }
}
