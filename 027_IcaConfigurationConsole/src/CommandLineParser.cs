/*
 * Fills the properties of an object from command-line switches, one argument at a time. The
 * target's instance properties marked with CommandLineParameterAttribute are collected once. Each
 * argument is matched by long or short name, and its text is converted to the property's type with
 * a TypeDescriptor converter using the invariant culture. Every argument ends up in exactly one of
 * the result's matched, unmatched or invalid lists, in the order given.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Obrotro
{
    /// <summary>
    /// Sets the [CommandLineParameter] properties of a target, public or not, from arguments of
    /// the form "/Name:value" or "/Name" ("-" may stand for "/"). Names match ignoring case; a
    /// bool switch given without a value is true.
    /// </summary>
    public static class CommandLineParser
    {
        public static CommandLineParserResults Parse(object target, string[] args)
        {
            var results = new CommandLineParserResults();
            // Both public and non-public instance properties count, but only those that carry the
            // attribute.
            var parameters = target.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p => new { Property = p, Attribute = (CommandLineParameterAttribute)Attribute.GetCustomAttribute(p, typeof(CommandLineParameterAttribute)) })
                .Where(p => p.Attribute != null)
                .ToList();

            foreach (var arg in args)
            {
                var parameter = null as PropertyInfo;
                string value = null;
                // A lone "/" or "-", or an argument that does not start with one, is never looked
                // up, so it counts as unmatched.
                if (arg.Length > 1 && (arg[0] == '/' || arg[0] == '-'))
                {
                    // Splits at the first colon only, so "/Path:C:\x" gives the name "Path" and
                    // the value "C:\x".
                    var separator = arg.IndexOf(':');
                    var name = separator < 0 ? arg.Substring(1) : arg.Substring(1, separator - 1);
                    value = separator < 0 ? null : arg.Substring(separator + 1);
                    // The first property whose long or short name matches, ignoring case, is
                    // chosen. Later matches are ignored.
                    parameter = parameters
                        .Where(p => string.Equals(p.Attribute.Name, name, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(p.Attribute.ShortName, name, StringComparison.OrdinalIgnoreCase))
                        .Select(p => p.Property)
                        .FirstOrDefault();
                }

                if (parameter == null)
                {
                    results.UnmatchedParameters.Add(arg);
                    continue;
                }

                // A Nullable property is converted as its underlying type, so "/Count:5" sets an
                // int? property to 5.
                var type = Nullable.GetUnderlyingType(parameter.PropertyType) ?? parameter.PropertyType;
                try
                {
                    object converted;
                    // A bare boolean switch means true. An explicit "/Verbose:false" goes through
                    // the converter instead.
                    if (value == null && type == typeof(bool))
                    {
                        converted = true;
                    }
                    else if (value == null)
                    {
                        // Any non-boolean switch without a value is invalid, and the property is
                        // left unchanged.
                        throw new FormatException(arg);
                    }
                    else
                    {
                        converted = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
                    }

                    parameter.SetValue(target, converted, null);
                    results.MatchedParameters.Add(arg);
                }
                catch (Exception)
                {
                    results.InvalidParameters.Add(arg);
                }
            }

            return results;
        }
    }
}
