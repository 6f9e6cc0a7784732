using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.Notifications.Interfaces;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Notifications.Interfaces;
using IParameter = Obrotro.Monitor.Notifications.Interfaces.IRuleTemplateParameter;

namespace Obrotro.Monitor.Notifications.Pnaa
{
    /// <summary>
    /// One template parameter with localized names, descriptions and units, and the choice list for
    /// enum-valued parameters.
    /// </summary>
    public class MonitorModelRuleTemplateParameter : IRuleTemplateParameter
    {
        private List<LocalizedString> _localizedNameStrings;
        private List<LocalizedString> _localizedDescriptionStrings;


        /// <summary>
        /// A null units or enumElements argument becomes an empty collection; null names or
        /// descriptions throw.
        /// </summary>
        public MonitorModelRuleTemplateParameter(string id,
            IEnumerable<LocalizedString> localizedNameStrings,
            IEnumerable<LocalizedString> localizedDescriptionStrings,
            RuleTemplateParameterValueType valueType,
            IEnumerable<LocalizedString> units,
            Collection<NotificationRuleTemplateParameterEnumElement> enumElements, string defaultValue)
        {
            Id = id;
            _localizedNameStrings = new List<LocalizedString>(localizedNameStrings);
            _localizedDescriptionStrings = new List<LocalizedString>(localizedDescriptionStrings);
            ValueType = valueType;
            Units = new List<LocalizedString>((units ?? new LocalizedString[0]));
            // Elements are upcast into a new list, so changes to the passed collection are not
            // reflected.
            EnumElements = (enumElements ?? new Collection<NotificationRuleTemplateParameterEnumElement>()).Select(x => (IRuleTemplateParameterEnumElement)x).ToList();
            DefaultValue = defaultValue;
        }

        public string Id { get; set; }

        /// <summary>
        /// Current culture used for display information.
        /// </summary>
        public CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// Gets a localized name for a specified culture.
        /// </summary>
        public string GetName(CultureInfo cultureName)
        {
            // Culture names match ignoring case, so "en-us" finds "en-US"; an entry with a null
            // CultureName throws, and no match returns null.
            return
                _localizedNameStrings.Where(x => x.CultureName.Equals(cultureName.Name, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.LocalizedResource).FirstOrDefault();
        }

        /// <summary>
        /// Gets a localized name for a current culture.
        /// </summary>
        public string Name
        {
            // CurrentCulture is never set by the constructor, so this throws until a caller
            // assigns it.
            get { return GetName(CurrentCulture); }
        }

        /// <summary>
        /// Gets a localized description for a specified culture.
        /// </summary>
        public string GetDescription(CultureInfo cultureName)
        {
            return
                _localizedDescriptionStrings.Where(x => x.CultureName.Equals(cultureName.Name, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.LocalizedResource).FirstOrDefault();
        }

        /// <summary>
        /// Gets a localized description for a current culture.
        /// </summary>
        public string Description
        {
            get { return GetDescription(CurrentCulture); }
        }

        /// <summary>
        /// Gets value type.
        /// </summary>
        public RuleTemplateParameterValueType ValueType { get; set; }

        /// <summary>
        /// Gets all possible values when type is Enum.
        /// </summary>
        public ICollection<IRuleTemplateParameterEnumElement> EnumElements { get; set; }

        /// <summary>
        /// Returns parameter value units.
        /// </summary>
        public ICollection<LocalizedString> Units { get; set; }

        /// <summary>
        /// Gets the default value.
        /// </summary>
        /// <value>The default value.</value>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Always throws; callers must read DefaultValue as a string instead.
        /// </summary>
        public T GetValueAs<T>() where T : class
        {
            throw new NotSupportedException();
        }

        public string GetUnits(CultureInfo cultureInfo)
        {
            // Same lookup rule as GetName, applied to Units; an empty Units collection returns
            // null.
            return
                Units
                    .Where(x => x.CultureName.Equals(cultureInfo.Name, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.LocalizedResource)
                    .FirstOrDefault();
        }
    }
}
