using System.Configuration;
namespace UWACacheService
{
    /// <summary>
    /// The class that defines a collection of app configuration elements in Obrotro.UWACacheService.exe.config file
    /// </summary>
    public class AppsCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Method that creates a new app configuration element
        /// </summary>
        /// <returns>A new AppConfigElement</returns>
        protected override ConfigurationElement CreateNewElement()
        {
            // Each "element" entry in AppsToBlock is materialised through this, so every item is
            // an AppConfigElement.
            return new AppConfigElement();
        }

        /// <summary>
        /// Method that returns the key for an app configuration element. It is take to be the AppName
        /// which is the app's app family name when used as part of the filter for blockingimages in the cache
        /// </summary>
        /// <param name="element">An element from the supplied collection of app config elements</param>
        /// <returns>The AppName for the config element</returns>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Duplicate AppName keys collapse or clash in the collection because the name is the
            // key; matching case follows the collection's key comparer, not DoCaseSensitiveCheck.
            var configElement = element as AppConfigElement;
            if (configElement != null) return configElement.AppName;
            // Only reached for elements of another type, which CreateNewElement never produces.
            return null;
        }
    }
}
