namespace Obrotro.Monitor.Model.Pnaa
{
    /// <summary>
    /// Represents a localized resource string for a particular culture
    /// </summary>
    public class LocalizedString
    {
        private string _cultureName;
        private string _localizedResource;

        /// <summary>
        /// Gets the name of the language in which the resource string is written
        /// </summary>
        public string CultureName 
        { 
            // The setters are public even though the summaries say "Gets". Both values can be
            // changed after construction.
            get { return _cultureName; }
            set { _cultureName = value; }
        }

        /// <summary>
        /// Gets the string containing the localized resource
        /// </summary>
        public string LocalizedResource 
        { 
            get { return _localizedResource; }
            set { _localizedResource = value; }
        }

        // Constructor
        public LocalizedString(string cultureName, string localizedResource)
        {
            // No validation is done, so null or empty culture names are stored as given.
            CultureName = cultureName;
            LocalizedResource = localizedResource;
        }
    }
}
