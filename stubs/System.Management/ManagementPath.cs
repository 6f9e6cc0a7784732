// Stand-in for System.Management.ManagementPath: "\\server\namespace:Class.Key=value" split into its parts.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Split by regular expressions into server, namespace and relative path, with ClassName as the
    /// text before the first '.' or '='; a malformed string never throws here.
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath()
        {
        }

        public ManagementPath(string path)
        {
            Path = path;
        }

        /// <summary>
        /// A fresh \\.\root\cimv2 path on each read with no setter, whereas the public DefaultPath
        /// can be assigned.
        /// </summary>
        public static ManagementPath DefaultPath => new ManagementPath(@"\\.\root\cimv2");

        public string Server { get; set; }

        public string NamespacePath { get; set; }

        public string RelativePath { get; set; }

        public string ClassName
        {
            get { return RelativePath == null ? null : Regex.Match(RelativePath, @"^[^.=]*").Value; }
            set { RelativePath = value; }
        }

        /// <summary>A path with no ':' is a namespace when it holds a backslash, else a class (or instance) path.</summary>
        public string Path
        {
            get
            {
                var ns = (Server != null ? @"\\" + Server + @"\" : "") + NamespacePath;
                return RelativePath == null ? ns : ns.Length > 0 ? ns + ":" + RelativePath : RelativePath;
            }
            set
            {
                Server = NamespacePath = RelativePath = null;
                var m = Regex.Match(value ?? "", @"^(\\\\(?<server>[^\\/]+)[\\/])?(?<rest>.*)$");
                if (m.Groups["server"].Success)
                    Server = m.Groups["server"].Value;
                var rest = m.Groups["rest"].Value;
                int colon = rest.IndexOf(':');
                if (colon >= 0)
                {
                    NamespacePath = rest.Substring(0, colon);
                    RelativePath = rest.Substring(colon + 1);
                }
                else if (rest.Contains(@"\") || rest.Contains("/"))
                    NamespacePath = rest;
                else if (rest.Length > 0)
                    RelativePath = rest;
            }
        }

        /// <summary>The key values of an instance path: Class.A=1,B="x" gives A=1 and B=x.</summary>
        internal IDictionary<string, string> Keys
        {
            get
            {
                var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var dot = RelativePath?.IndexOf('.') ?? -1;
                if (dot >= 0)
                    foreach (Match m in Regex.Matches(RelativePath.Substring(dot + 1), @"(?<name>\w+)\s*=\s*(?<value>""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*'|[^,]*)"))
                        keys[m.Groups["name"].Value] = WqlSelect.Unquote(m.Groups["value"].Value.Trim());
                return keys;
            }
        }

        public override string ToString() => Path;
    }
}
