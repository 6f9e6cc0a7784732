using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Obrotro.Monitor.Model.Pnaa;
using Obrotro.Monitor.Notifications.Interfaces;

namespace Obrotro.Monitor.Notifications.Pnaa
{
    /// <summary>
    /// A choice for an enum-valued parameter: a typed string value plus localized name and
    /// description.
    /// </summary>
    [DataContract]
    public class NotificationRuleTemplateParameterEnumElement : IRuleTemplateParameterEnumElement
    {
        private List<LocalizedString> _nameLocalizedStrings;
        private List<LocalizedString> _descriptionLocalizedStrings;

        /// <summary>
        /// Leaves both text lists null, so GetName and GetDescription throw until the object is
        /// built with the other constructor.
        /// </summary>
        public NotificationRuleTemplateParameterEnumElement()
        {
        }

        /// <summary>
        /// Constructs new object.
        /// </summary>
        /// <param name="id">Element's id</param>
        public NotificationRuleTemplateParameterEnumElement(string id,
            IEnumerable<LocalizedString> name,
            IEnumerable<LocalizedString> description,
            RuleTemplateParameterValueType type,
            string value)
        {
            Id = id;
            _nameLocalizedStrings = new List<LocalizedString>(name);
            _descriptionLocalizedStrings = new List<LocalizedString>(description);
            ValueType = type;
            Value = value;
        }
        public string Id { get; set; }
        public CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// Gets a localized name for a specified culture.
        /// </summary>
        public string GetName(CultureInfo cultureName)
        {
            // Case-insensitive culture match; null when the culture has no entry.
            return
                _nameLocalizedStrings.Where(x => x.CultureName.Equals(cultureName.Name, System.StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.LocalizedResource).FirstOrDefault();
        }

        /// <summary>
        /// Gets a localized name for a current culture.
        /// </summary>
        public string Name
        {
            // Throws while CurrentCulture is null, which is its state after either constructor.
            get { return GetName(CurrentCulture); }
        }

        /// <summary>
        /// Gets a localized description for a specified culture.
        /// </summary>
        public string GetDescription(CultureInfo cultureName)
        {
            return
                _descriptionLocalizedStrings.Where(x => x.CultureName.Equals(cultureName.Name, System.StringComparison.InvariantCultureIgnoreCase))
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
        /// Returns value type.
        /// </summary>
        public RuleTemplateParameterValueType ValueType { get; set; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; set; }
    }
}
