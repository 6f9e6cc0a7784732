using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Product and run facts of one MSI verbose log. GetMsiInfo reads the parts that Windows Installer
    /// writes in English whatever the log's language: the logging banner, the property dump and the
    /// client's "MainEngineThread is returning" line.
    /// </summary>
    public class MsiInfo
    {
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string ProductMsi { get; set; }
        public string MsiManufacturerName { get; set; }
        public string MainEngineReturnCode { get; set; }
        public DateTime MsiStartTime { get; set; }
        public DateTime MsiEndTime { get; set; }
        public int MsiLogLanguageId { get; set; }
        public int MsiProductLanguageId { get; set; }

        public void GetMsiInfo(string fullContent)
        {
            ProductName = Property(fullContent, "ProductName") ?? ProductName;
            ProductVersion = Property(fullContent, "ProductVersion") ?? ProductVersion;
            MsiManufacturerName = Property(fullContent, "Manufacturer") ?? MsiManufacturerName;
            int id;
            if (Int32.TryParse(Property(fullContent, "ProductLanguage"), out id))
                MsiProductLanguageId = id;
            if (Int32.TryParse(Property(fullContent, "UserLanguageID"), out id))
                MsiLogLanguageId = id;

            // The last run in the file decides the return code.
            MatchCollection codes = Regex.Matches(fullContent, @"MainEngineThread is returning (\d+)");
            if (codes.Count > 0)
                MainEngineReturnCode = codes[codes.Count - 1].Groups[1].Value;

            MsiStartTime = BannerTime(fullContent, "started") ?? MsiStartTime;
            MsiEndTime = BannerTime(fullContent, "stopped") ?? MsiEndTime;
        }

        // "Property(S): ProductName = Foo": the last value logged for the property.
        private static string Property(string content, string name)
        {
            MatchCollection m = Regex.Matches(content, @"^Property\([SC]\): " + name + @" = (.*?)\r?$", RegexOptions.Multiline);
            return m.Count > 0 ? m[m.Count - 1].Groups[1].Value : null;
        }

        // "=== Verbose logging started: 1/15/2020  10:21:33  Build type: ..."
        private static DateTime? BannerTime(string content, string word)
        {
            Match m = Regex.Match(content, @"=== (?:Verbose l|L)ogging " + word + @": (.+?)(?:  Build type|\s*===)");
            DateTime time;
            if (m.Success && DateTime.TryParse(Regex.Replace(m.Groups[1].Value, @"\s+", " "), CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return time;
            return null;
        }
    }
}
