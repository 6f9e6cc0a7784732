// Stand-in for WMI's WQL parser: "select * | a, b from Class [where a = v [and b <> 'w' ...]]".
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class WqlSelect
    {
        const string Term = @"\s*(?<name>\w+)\s*(?<op>=|<>|!=)\s*(?<value>'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|[^\s'""]+)\s*";
        static readonly Regex select = new Regex(
            @"^\s*select\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+from\s+(?<class>\w+)(\s+where(" + Term + @")(\s+and\s+(" + Term + @"))*)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        internal string ClassName;
        internal string[] Selected;   // null for *
        internal readonly List<Tuple<string, bool, string>> Conditions = new List<Tuple<string, bool, string>>();   // name, equal, literal

        internal static WqlSelect Parse(string wql)
        {
            var m = select.Match(wql ?? "");
            if (!m.Success)
                throw new ManagementException(ManagementStatus.InvalidQuery);
            var q = new WqlSelect { ClassName = m.Groups["class"].Value };
            if (m.Groups["props"].Value != "*")
                q.Selected = m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            for (int i = 0; i < m.Groups["name"].Captures.Count; i++)
                q.Conditions.Add(Tuple.Create(m.Groups["name"].Captures[i].Value, m.Groups["op"].Captures[i].Value == "=",
                    m.Groups["value"].Captures[i].Value));
            return q;
        }

        /// <summary>The value of an equality condition on this property, unquoted; null if the query has none.</summary>
        internal string Condition(string name) =>
            Conditions.Where(c => c.Item2 && c.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(c => Unquote(c.Item3)).FirstOrDefault();

        internal bool Matches(ManagementBaseObject obj) =>
            Conditions.All(c => Same(obj.GetPropertyValue(c.Item1), c.Item3) == c.Item2);

        /// <summary>Only the selected properties stay, with the keys, as WMI returns them.</summary>
        internal ManagementBaseObject Select(ManagementObject obj, WmiClass cls)
        {
            if (Selected != null)
                foreach (var p in obj.properties.ToList())
                    if (!cls.Keys.Contains(p.Name) && !Selected.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                        obj.properties.Remove(p.Name);
            return obj;
        }

        /// <summary>WQL equality: NULL, numbers by value, anything else as text without regard to case.</summary>
        internal static bool Same(object value, string literal)
        {
            bool quoted = literal.StartsWith("'") || literal.StartsWith("\"");
            if (!quoted && literal.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return value == null;
            if (value == null)
                return false;
            decimal number;
            if (!quoted && !(value is string) && !(value is bool) && decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture) == number;
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), Unquote(literal), StringComparison.OrdinalIgnoreCase);
        }

        internal static string Unquote(string literal)
        {
            if (literal.Length >= 2 && (literal[0] == '\'' || literal[0] == '"') && literal[literal.Length - 1] == literal[0])
                return Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
            return literal;
        }
    }
}
