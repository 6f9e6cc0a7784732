namespace Obrotro.Fma.Sdk.Filtering
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>Conversions of values read from the database.</summary>
    public static class Converters
    {
        /// <summary>Lists that SQL Server writes "for xml path": &lt;Root&gt;&lt;I Key="k"&gt;v&lt;/I&gt;...&lt;/Root&gt;.</summary>
        public static class XmlList
        {
            public static Dictionary<string, string> XmlListToDictionary(string xml)
            {
                var result = new Dictionary<string, string>();
                // Null or empty input gives an empty dictionary without parsing.
                if (string.IsNullOrEmpty(xml))
                {
                    return result;
                }

                foreach (var item in XElement.Parse(xml).Elements("I"))
                {
                    // An element with no child nodes maps to null, so a value of null can be told
                    // apart from a missing key. If a key repeats, the last element wins. An
                    // element with no Key attribute gives a null key, and the indexer throws on
                    // it.
                    result[(string)item.Attribute("Key")] = item.Nodes().Any() ? item.Value : null;
                }

                return result;
            }
        }
    }
}
