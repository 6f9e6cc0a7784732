/*
 * Builds a serialisable snapshot of a rule template parameter, localised to one culture, from an
 * IRuleTemplateParameter. The constructor resolves the name, description and units through the
 * source's culture-aware getters and formats ValueType as a string. It wraps each enum element in
 * a MonitorNotificationRuleTemplateParameterEnumElement for the same culture and copies Id and
 * DefaultValue unchanged. Every public property is a DataMember. Name, Description and Units use
 * explicit backing fields but behave like plain properties.
 */
using Obrotro.Monitor.Notifications.Pnaa;

namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    using Obrotro.Monitor.Notifications.Interfaces;

    [DataContract]
    public class MonitorRuleTemplateParameter
    {
        private string _name;

        private string _description;

        private string _units;

        /// <summary>
        /// Both arguments must be non-null: a null cultureInfo fails on cultureInfo.Name, and a
        /// null parameter fails on its first member access. DataContractSerializer does not run
        /// this constructor when deserialising, so deserialised objects get their values only from
        /// the data members.
        /// </summary>
        public MonitorRuleTemplateParameter(
            System.Globalization.CultureInfo cultureInfo,
            IRuleTemplateParameter monitorModelRuleTemplateParameter)
        {
            this.Id = monitorModelRuleTemplateParameter.Id;
            // Keeps only the culture's name, such as "en-US", not the CultureInfo object, so the
            // culture can still be identified after serialisation.
            this.CultureName = cultureInfo.Name;
            // The text is resolved once here; later changes to the source or the culture do not
            // update it, although the setters allow it to be overwritten.
            this._name = monitorModelRuleTemplateParameter.GetName(cultureInfo);
            this._description = monitorModelRuleTemplateParameter.GetDescription(cultureInfo);
            // "G" is the general format specifier, so the value type travels as text rather than
            // as its original type.
            this.ValueType = monitorModelRuleTemplateParameter.ValueType.ToString("G");
            this._units = monitorModelRuleTemplateParameter.GetUnits(cultureInfo);
            // ToList materialises the projection, so each element wrapper is built once, here, and
            // the collection is a concrete List. A null EnumElements makes Select throw
            // ArgumentNullException, while an empty one yields an empty list.
            this.EnumElements =
                monitorModelRuleTemplateParameter.EnumElements.Select(
                    x =>
                    {
                        return new MonitorNotificationRuleTemplateParameterEnumElement(cultureInfo, x);
                    }).ToList();
            // Copied as is, without any culture-specific conversion.
            DefaultValue = monitorModelRuleTemplateParameter.DefaultValue;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string CultureName { get; set; }

        [DataMember]
        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                this._name = value;
            }
        }

        [DataMember]
        public string Description
        {
            get
            {
                return this._description;
            }

            set
            {
                this._description = value;
            }
        }

        [DataMember]
        public string ValueType { get; set; }

        [DataMember]
        public ICollection<MonitorNotificationRuleTemplateParameterEnumElement> EnumElements { get; set; }

        [DataMember]
        public string Units
        {
            get
            {
                return this._units;
            }

            set
            {
                this._units = value;
            }
        }

        [DataMember]
        public string DefaultValue { get; set; }
    }
}
