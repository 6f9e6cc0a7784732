using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Detects preferred UI culture and sets culture per thread
    /// Accounts for framework names (en, fr, ja) and full names (en-us, fr-ca, de-de)
    /// </summary>
    public static class LanguageSelector
    {
        static List<string> _languageList;
        static string _languageName;

        /// <summary>
        /// Runs once, on first use of the class, so the language is fixed from the UI culture of
        /// whichever thread touches the class first; later culture changes are not seen.
        /// </summary>
        static LanguageSelector()
        {
            _languageList = new List<string>();
            _languageName = string.Empty;

            // Order matters: the first entry is the fallback when nothing matches, so "en" must
            // stay first to keep English as the default.
            _languageList.Add("en");
            _languageList.Add("de");
            _languageList.Add("es");
            _languageList.Add("fr");
            _languageList.Add("ja");
            _languageList.Add("zh-CN");

            // Must run after the list is filled, because Find reads it.
            _languageName = Find();
        }

        /// <summary>
        /// Get the name of the current selected language
        /// </summary>
        /// <returns></returns>
        public static string GetName()
        {
            return _languageName;
        }

        /// <summary>
        /// Determines the (right) name of the language being queried
        /// Returns null if the language isn't found OR if 
        /// either input is null/empty
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string Lookup(string name)
        {
            string returnValue = null;

            // Matching ignores case, so "ZH-cn" matches "zh-CN", but the caller's spelling is
            // returned, not the list's.
            foreach (var s in _languageList)
            {
                if (!string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(name) && string.Compare(s, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Found it
                    returnValue = name;
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the framework name (en, fr, ja) for the language defined in CurrentUICulture
        /// </summary>
        /// <returns></returns>
        private static string Find()
        {
            CultureInfo info = Thread.CurrentThread.CurrentUICulture;

            // Check the full name first
            string name = Lookup(info.Name);

            // A full name such as "zh-CN" is tried first; "fr-CA" misses here and then matches
            // "fr" by its two-letter name.
            if (name == null)
            {
                // if failed, check framework name
                name = Lookup(info.TwoLetterISOLanguageName);

                if (name == null)
                {
                    if (_languageList.Count > 0)
                    {
                        // Reached for any culture not in the list, e.g. "it-IT" gives "en".
                        name = _languageList[0];
                    }
                    else
                    {
                        name = "en";
                    }
                }
            }

            return name;
        }
    }
}
