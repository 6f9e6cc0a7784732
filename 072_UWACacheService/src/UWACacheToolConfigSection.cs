using System.Configuration;

namespace UWACacheService
{
    /// <summary>
    /// The class that defines an App Blocking configuration section in Obrotro.UWACacheService.exe.config file.
    /// </summary>
    public class UWACacheToolConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The Json Field name to use to find apps.
        /// </summary>
        [ConfigurationProperty("JsonFieldName", IsRequired = false)]
        public string JsonFieldName
        {
            get
            {
                // Optional with no default, so this may be null when the attribute is absent;
                // callers must check before using Length.
                return (string)this["JsonFieldName"];
            }
            set
            {
                this["JsonFieldName"] = value;
            }
        }

        /// <summary>
        /// Defines whether the filtering for Apps should be Case Sensitive or not.. Note that each app may configure it its own
        /// manner too
        /// </summary>
        [ConfigurationProperty("DoCaseSensitiveCheck", IsRequired = false, DefaultValue = false)]
        public bool DoCaseSensitiveCheck
        {
            get
            {
                // The declared default of false is returned when the attribute is omitted, so the
                // cast never sees a missing value.
                return (bool)this["DoCaseSensitiveCheck"];
            }
            set
            {
                this["DoCaseSensitiveCheck"] = value;
            }
        }

        /// <summary>
        /// The apps under AppsToBlock configuration element in the config page. This should not be empty as that would mean this config section is 
        /// unnecessary
        /// </summary>
        [ConfigurationProperty("AppsToBlock")]
        [ConfigurationCollection(typeof(AppsCollection), AddItemName = "element")]
        public AppsCollection AppsToBlock
        {
            get
            {
                // The framework creates this collection even when the element is absent, so an
                // empty section yields an empty collection.
                return this["AppsToBlock"] as AppsCollection;
            }
        }
    }
}
