using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obrotro.MSILogAnalyzer
{
    public class GalretiaVersionComparer : IEqualityComparer<Version>
    {
        public bool Equals(Version x, Version y)
        {
            if (x == null && y != null)
            {
                return false;
            }

            if (x != null && y == null)
            {
                return false;
            }

            // When both are null, this catches the case before any member is read.
            if (x == y)
            {
                return true;
            }

            if (x.Major == y.Major && x.Minor == y.Minor)
            {
                // Both major and minor versions are the same. Compare the rest.
                if (x.Build == y.Build || x.Build == -1)
                {
                    // Consider as a match if x.Build is "Undefined"
                    if (x.Revision == y.Revision || x.Revision == -1)
                    {
                        // Consider as a match if x.Revision is "Undefined"
                        return true;
                    }
                }
            }
            return false;
        }

        public int GetHashCode(Version version)
        {
            // The hash uses every field, so versions that Equals treats as a match can hash
            // differently. That makes this comparer unsuitable for hashed collections.
            return version.GetHashCode();
        }
    }
    /// <summary>
    /// Provide basic operations on version.
    /// </summary>
    public static class GalretiaVersion
    {
        /// <summary>
        /// Validate the given string format is a version in the format
        /// "0.0.0.0"
        /// </summary>
        /// <param name="versionStr"></param>
        /// <returns></returns>
        public static bool Validate(string versionStr)
        {
            if (string.IsNullOrEmpty(versionStr))
            {
                return false;
            }

            try
            {
                // System.Version.ToString() only outputs the fields that have been
                // defined. For exmaple "1.0.0", "1.0.0.0".
                var version = new Version(versionStr);

                return true;
            }
            catch (FormatException)
            {
                // A version string can have at most 4 parts.
                // Nothing we can do. It is considered as invalid.
            }
            catch (Exception)
            {
                // For our purpose the we are not interested in other errors. They
                // are considered as invalid version string.
            }

            return false;
        }

        /// <summary>
        /// Validate the version str to ensure it is a valid version. 
        /// Return a version string retrieved from the input string
        /// </summary>
        /// <param name="versionStr"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Throw when the given argumetn is not valid</exception>
        public static string ParseVersionString(string versionStr)
        {
            // A null or empty input is returned unchanged rather than throwing.
            if (string.IsNullOrEmpty(versionStr))
            {
                return versionStr;
            }

            // The version string has at least 2 fields with "." as separator
            var re = new Regex(@"^\s*([0-9]+(?:\.[0-9]+){1,3})\s*$");
            MatchCollection matches = re.Matches(versionStr);

            if (matches.Count == 1)
            {
                Match match = matches[0];
                if (match.Success && match.Captures.Count == 1)
                {
                    // Returns the whole match, so the surrounding whitespace is kept. Version's
                    // constructor tolerates it.
                    return match.Captures[0].Value;
                }
            }

            throw new ArgumentException(string.Format("Bad Argument", "string", versionStr));
        }

        /// <summary>
        /// Attempts to parse a version string without throwing exception if failed.
        /// </summary>
        /// <param name="versionStr"></param>
        /// <param name="version"></param>
        /// <returns>true if the version string is a valid version. false otherwise. If the
        /// return value is false, version is null.</returns>
        public static bool TryParse(string versionStr, out Version version)
        {
            if (Validate(versionStr))
            {
                version = new Version(versionStr);
                return true;
            }

            version = null;
            return false;
        }

        /// <summary>
        /// Obtain the version from strings like: Microsof Windows NT 6.0.6002
        /// </summary>
        /// <param name="osVersion"></param>
        /// <returns></returns>
        public static Version ConvertOSVersionString(string osVersion)
        {
            Version ver = null;

            // osVersion can be as simple as 6.0.2, or as complex as:
            // Microsoft Windows NT 6.0.6002 Service Pack 2

            if (!string.IsNullOrEmpty(osVersion))
            {
                osVersion = osVersion.Trim();

                if (osVersion.StartsWith("Microsoft Windows NT "))
                {
                    int startPos = "Microsoft Windows NT ".Length;
                    string tmpStr = osVersion.Substring(startPos);
                    tmpStr = tmpStr.Trim();
                    int spacePos = tmpStr.IndexOf(' ');
                    // Takes the text up to the first space. For example, "6.0.6002 Service Pack 2"
                    // gives "6.0.6002".
                    int versionLen = spacePos == -1 ? tmpStr.Length : spacePos;
                    TryParse(tmpStr.Substring(0, versionLen), out ver);
                }
                else
                {
                    TryParse(osVersion, out ver);
                }
            }
            return ver;
        }
    }
    /// <summary>
    ///   A version range is a version range that includes the lower bound, but excludes
    ///   the upper bound.
    ///   
    ///   For example, ">= minVersion" is [minVersion, MaxVersion); "&lt; maxVersion
    ///   is [MinVersion, maxVersion).
    /// </summary>
    public class VersionRange
    {
        public Version MinVersion { get; private set; }
        public Version MaxVersion { get; private set; }

        public VersionRange(string minVersion, string maxVersion)
        {

            // Null or empty means that side of the range is unbounded. A malformed string throws
            // from the Version constructor.
            MinVersion = string.IsNullOrEmpty(minVersion) ? null : new Version(minVersion);
            MaxVersion = string.IsNullOrEmpty(maxVersion) ? null : new Version(maxVersion);
        }

        public bool Contains(Version version)
        {
            if (version == null)
            {
                // version cannot be null.
                return false;
            }

            bool fContains = false;

            if ((MinVersion == null && MaxVersion == null) ||
                (MinVersion == null && version < MaxVersion) ||
                (MaxVersion == null && version >= MinVersion))
            {
                return true;
            }
            else if ((MinVersion == null && version >= MaxVersion) ||
                     (MaxVersion == null && version < MinVersion))
            {
                return false;
            }

            // When both bounds are equal, this is an exact match using the asymmetric
            // GalretiaVersionComparer, with the bound as x. So a range "1.2" to "1.2" contains
            // 1.2.5.
            if (MinVersion.Equals(MaxVersion))
            {
                // They are considered the same if @version's Major and Minor
                // are all the same; Build and Revision will be compared only
                // if they are both defined.
                GalretiaVersionComparer comparer = new GalretiaVersionComparer();
                fContains = comparer.Equals(MinVersion, version);
            }
            else if (version >= MinVersion && version < MaxVersion)
            {
                fContains = true;
            }

            return fContains;
        }

        public bool Contains(string versionStr)
        {
            bool valid = false;
            if (GalretiaVersion.Validate(versionStr))
            {
                Version version = new Version(versionStr);
                valid = Contains(version);
            }

            return valid;
        }
    }
}
