using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// Parses a given .reg file for HKEY_LOCAL_MACHINE hotfix information.
    /// </summary>
    public class RegFileRegistryHotfixSource : SharedRegistryHotfixSourceBase
    {
        /// <summary>
        /// A key must lie directly under this path to count as a hotfix. The regex below rejects
        /// deeper subkeys, and the match is case-sensitive even though this prefix filter is not.
        /// </summary>
        private const string HOTFIX_STEM = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\RalveVan\Hotfixes";


        /// <summary>
        /// Read the given .reg file from disk and processes it.
        /// </summary>
        /// <param name="fileSource"></param>
        /// <param name="logger"></param>
        public RegFileRegistryHotfixSource(string fileSource, ILog logger) :
            base (logger)
        {
            FileSource = fileSource;

            // The whole file is read at construction, so a missing file fails here rather than in
            // GetHotfixes.
            if (File.Exists(FileSource))
            {
                Content = File.ReadAllText(FileSource);
                // The "REGEDIT4" header marks the older ANSI export format. Its absence is taken
                // as UTF-8. ContentEncoding is only recorded and is not used for the read.
                var isAnsi = Regex.IsMatch(Content, @"([ ]*(\r\n)*)REGEDIT4", RegexOptions.Singleline | RegexOptions.IgnoreCase);

                ContentEncoding = isAnsi ? Encoding.ASCII : Encoding.UTF8;
            }
            else
            {
                throw new FileNotFoundException(FileSource);
            }
        }

        /// <summary>
        /// Returns a List of Hotfix records located within the HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\RalveVan\Hotfixes.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<IHotfixRecord> GetHotfixes ()
        {
            List<IHotfixRecord> Hotfixes = new List<IHotfixRecord>();

            foreach (KeyValuePair<string,Dictionary<string,string>> keyValuePair in GetRegistryEntries().Where(x => x.Key.StartsWith(HOTFIX_STEM, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Captures a single path segment after Hotfixes. A segment that does not parse as
                // a guid is skipped without a log entry.
                Match hotfixMatch = Regex.Match(keyValuePair.Key, @"^HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\RalveVan\\Hotfixes\\([^\\]+)$");
                
                if (hotfixMatch.Success && Guid.TryParse(hotfixMatch.Groups[1].Captures[0].Value, out Guid productGuid))
                {
                    TraceMsg("  Subkey is a valid guid");

                    IHotfixRecord hotfixInfo = new HotfixRecord()
                    {
                        HotfixPackageGuid = productGuid
                    };

                    TraceMsg("  Populating hotfix information");

                    foreach (var registryValue in RegistryValueAdapters)
                    {
                        try
                        {
                            TraceMsg("        Attempting to get value {0}", registryValue.Key);

                            // Value names are matched with the dictionary's default ordinal,
                            // case-sensitive comparison, unlike the registry, which ignores case.
                            if (keyValuePair.Value.TryGetValue(registryValue.Key, out string s))
                            {
                                TraceMsg("            {0} = {1}", registryValue, s);
                                registryValue.Value(hotfixInfo, s, Logger);
                            }
                            else
                            {
                                TraceErr("            No value exists; ignoring");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceErr("Attempt to retreive value {0} from product guid {1} failed with exception {2}", registryValue.Key, productGuid, ex.ToString());
                        }
                    }

                    Hotfixes.Add(hotfixInfo);
                }
            }
            return Hotfixes;
        }


        /// <summary>
        /// Parse the .reg file and create a representation of its contents 
        /// </summary>
        /// <returns>
        /// A Dictionary of Dictionaries <String,Dictionary<String,String>>. 
        /// 
        /// The first Dictionary is keyed on key path from the top of the registry. For example: 
        ///   HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Media Foundation\ClassicColorimetry
        /// 
        /// The value entry is another Dictionary where the key is the name of the registry entry (ex: "Should HDMI Data be Modified")
        /// and the value is the data assigned to that registry key.
        /// </returns>
        /// 
        public Dictionary<string,Dictionary<string,string>> GetRegistryEntries()
        {
            Dictionary<string, Dictionary<string, string>> registryInformation = new Dictionary<string, Dictionary<string, string>>();

            try
            {
                // step 1: extract the registry keys with their parameters
                Dictionary<string, string> collectedRegistryInformation = CollectInformation(@"^[\t ]*\[.+\]\r\n", Content, true);

                // step 2: extract the parameter
                foreach (KeyValuePair<string, string> kvp in collectedRegistryInformation)
                {
                    // A value line starts with a quoted name or @ (the default value) followed by
                    // "=". The text up to the next such line is the data, so multi-line hex data
                    // stays joined.
                    Dictionary<string, string> collectedParameterInformation = CollectInformation(@"^[\t ]*("".+""|@)=",kvp.Value, false);
                    // Add key and information for this registry key
                    registryInformation.Add(kvp.Key, collectedParameterInformation);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(@"Exception thrown on parsing reg file.", ex);
            }
            return registryInformation;

        }

        /// <summary>
        /// Extracts the information of the registry file and splits the the information into pieces determined by the regular expression
        /// </summary>
        /// <param name="searchPattern">regular expression pattern</param>
        /// <param name="content">content of the reg file</param>
        /// <param name="stripeBraces">
        /// if true, a [<content>] is extracted to <content>, otherwise works on parameters
        /// </param>
        /// <returns>substructures of the back munched reg file</returns>
        private Dictionary<string, string> CollectInformation(string searchPattern, string content, bool stripeBraces)
        {
            // Each match opens a section that runs until the next match starts, or until the end
            // of the content. For example, a header at index 0 with length 10 and a next match at
            // index 50 gives data from index 10 with length 40.
            MatchCollection Matches = Regex.Matches(content, searchPattern, RegexOptions.Multiline);
            int AnchorIndex = 0; // first Match (first character in the reg file)
            int SectionLength = 0; // initial section length

            Dictionary<string, string> collectedInformation = new Dictionary<string, string>();
            foreach (Match Match in Matches)
            {
                try
                {
                    string registryKeyName = Match.Value;
                    // strip ending \r\n and = of the key
                    if (registryKeyName.EndsWith("\r\n"))
                    {
                        registryKeyName = registryKeyName.Substring(0, registryKeyName.Length - 2);
                    }

                    if (registryKeyName.EndsWith("="))
                    {
                        registryKeyName = registryKeyName.Substring(0, registryKeyName.Length - 1);
                    }
                    // stripe of braces 
                    if (stripeBraces)
                    {
                        registryKeyName = StripeBraces(registryKeyName);
                    }

                    // Strip leading and ending "
                    if (registryKeyName == @"@")
                    {
                        registryKeyName = "";
                    }
                    else
                    {
                        registryKeyName = StripeLeadingChars(registryKeyName, @"""");
                    }
                    AnchorIndex = Match.Index + Match.Length;

                    Match SubsequentMatch = Match.NextMatch();

                    SectionLength = (SubsequentMatch.Success ? SubsequentMatch.Index : content.Length) - AnchorIndex;
                    string registryKeyValue = content.Substring(AnchorIndex, SectionLength);

                    // remove ending "\r\n"
                    if (registryKeyValue.EndsWith("\r\n"))
                    {
                        registryKeyValue = registryKeyValue.Substring(0, registryKeyValue.Length - 2);
                    }

                    if (!stripeBraces)
                    {
                        // Only an outer pair of quotes is removed. Escape sequences such as \" and
                        // \\ and type prefixes such as dword: are kept as written.
                        registryKeyValue = StripeLeadingChars(registryKeyValue, @"""");

                    }

                    // A duplicate value name within one key throws, and the error is rethrown with
                    // the offending match text.
                    collectedInformation.Add(registryKeyName, registryKeyValue);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Exception thrown on processing string {0}", Match.Value), ex);
                }
            }

            return collectedInformation;
        }


        private string StripeLeadingChars(string sLine, string leadChar)
        {
            string stripedLine = sLine.Trim();
            // A string that is a single quote character passes both checks, and Substring(1, -1)
            // then throws.
            if (stripedLine.StartsWith(leadChar) && stripedLine.EndsWith(leadChar))
            {
                return stripedLine.Substring(1, stripedLine.Length - 2);
            }

            return stripedLine;
        }

        private string StripeBraces(string sLine)
        {
            string stripedLine = sLine.Trim();
            if (stripedLine.StartsWith("[") && stripedLine.EndsWith("]"))
            {
                return stripedLine.Substring(1, stripedLine.Length - 2);
            }

            return stripedLine;
        }

        /// <summary>
        /// File path of the located hotfix file.
        /// </summary>
        public string FileSource { get; set; }

        /// <summary>
        /// Text content read from the file.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Encoding of the content.  Differs between ansi and utf-8.
        /// </summary>
        public Encoding ContentEncoding { get; set; }
    }
}
