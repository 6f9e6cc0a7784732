using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Obrotro.Fenvavel.Common
{
    /// <summary>Windows API calls of the agent, done in managed code.</summary>
    public static class WinApi32
    {
        /// <summary>
        /// GetPrivateProfileString: the value of key in [section] of an INI file (names ignore case), or the
        /// default; copied into the buffer, cut to size - 1 characters. Returns the number of characters copied.
        /// </summary>
        public static int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string fileName)
        {
            string value = defaultValue ?? string.Empty;
            if (File.Exists(fileName))
            {
                bool inSection = false;
                foreach (string line in File.ReadLines(fileName).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSection && line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = line.Substring(line.IndexOf('=') + 1).Trim();
                        break;
                    }
                }
            }
            if (value.Length >= size)
            {
                value = value.Substring(0, Math.Max(0, size - 1));
            }
            returnedString.Clear().Append(value);
            return value.Length;
        }
    }
}
