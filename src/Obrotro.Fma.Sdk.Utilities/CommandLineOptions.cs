/*
 * Options are registered through chained Add calls; each is stored as an Option whose Apply
 * closure converts, validates and runs the caller's action. Parse walks the arguments once,
 * applies each option the moment it is met, and checks dependencies only at the end. UsageText
 * renders the same registrations as help lines, so both always describe one option list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>
    /// Command line switches of a service program. An option is written /Name, -Name or --Name (names are
    /// matched without regard to case; "?|Help" gives two names). A valued option takes its value after ':' or
    /// '=' or from the next argument, converted to the option's type. Arguments that are no option are returned.
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// One registered option; Apply holds the conversion and the caller's action, so Parse
        /// needs no knowledge of the option's type.
        /// </summary>
        private sealed class Option
        {
            public string[] Names;
            public string ArgName;
            public string Help;
            public string DependsOn;
            public Action<string> Apply;
        }

        /// <summary>
        /// Kept in registration order; Parse takes the first option with a matching name, so a name
        /// registered twice resolves to the first registration.
        /// </summary>
        private readonly List<Option> options = new List<Option>();

        public string UsageHeader { get; set; }

        public string UsageOptionsHeader { get; set; }

        /// <summary>
        /// A switch without a value; when one is written with ':' or '=', Apply ignores it.
        /// </summary>
        public CommandLineOptions Add(string name, Action action, string help = null)
        {
            options.Add(new Option { Names = name.Split('|'), Help = help, Apply = value => action() });
            return this;
        }

        /// <summary>
        /// A valued option of type T; a non-null ArgName is what makes Parse demand a value.
        /// </summary>
        public CommandLineOptions Add<T>(string name, string argName, Action<T> action, string help = null,
            Func<T, bool> validate = null, string dependsOnOption = null)
        {
            options.Add(new Option
            {
                Names = name.Split('|'),
                ArgName = argName,
                Help = help,
                DependsOn = dependsOnOption,
                Apply = text =>
                {
                    T value;
                    try
                    {
                        // Converts through the type's TypeDescriptor converter with the invariant
                        // culture; for an int option, /port:abc fails and is rethrown as "Invalid
                        // value 'abc' for option port: ..." with the converter's message.
                        value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Invalid value '{0}' for option {1}: {2}", text, name, e.Message), e);
                    }

                    // The action runs only for a value that both converted and passed validation.
                    if (validate != null && !validate(value))
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Invalid value '{0}' for option {1}", text, name));
                    }

                    action(value);
                }
            });
            return this;
        }

        /// <summary>Applies the options in <paramref name="args"/> and returns the other arguments.</summary>
        public string[] Parse(string[] args)
        {
            var remaining = new List<string>();
            var given = new List<Option>();
            // Options are applied left to right as they are met, so actions run in command-line
            // order, and an exception stops parsing after the earlier actions have already run.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A lone '/' or '-', or any word that does not start with one, is kept as an
                // ordinary argument.
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
                {
                    remaining.Add(arg);
                    continue;
                }

                // TrimStart strips every leading '/' and '-', so /x, -x, --x and -/x all give x.
                string name = arg.TrimStart('/', '-');
                string value = null;
                int separator = name.IndexOfAny(new[] { ':', '=' });
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }

                Option option = options.FirstOrDefault(o => o.Names.Contains(name, StringComparer.OrdinalIgnoreCase));
                if (option == null)
                {
                    throw new ArgumentException("Unknown option: " + arg);
                }

                // The next argument is read only for a valued option with no inline value; /port=
                // passes an empty string rather than null, so nothing more is consumed.
                if (option.ArgName != null && value == null)
                {
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                            "Option {0} needs a value <{1}>", arg, option.ArgName));
                    }

                    // The pre-increment makes the loop skip the consumed value, so it is not
                    // returned as a remaining argument.
                    value = args[++i];
                }

                option.Apply(value);
                // A repeated option is added again, and its action has then run once for each
                // occurrence.
                given.Add(option);
            }

            // Dependencies are checked after all arguments, so /b /a passes when b depends on a;
            // by then every action has already run.
            foreach (Option option in given.Where(o => o.DependsOn != null))
            {
                // The dependency is compared against every name of the given options, so an alias
                // of the required option satisfies it.
                if (!given.Any(o => o.Names.Contains(option.DependsOn, StringComparer.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        "Option /{0} needs option /{1}", option.Names[0], option.DependsOn));
                }
            }

            return remaining.ToArray();
        }

        /// <summary>The usage text: the headers, then each option that has a help text.</summary>
        public string UsageText()
        {
            var text = new StringBuilder();
            if (UsageHeader != null)
            {
                text.AppendLine(UsageHeader);
            }

            if (UsageOptionsHeader != null)
            {
                text.AppendLine(UsageOptionsHeader);
            }

            // Options without help text are left out of the usage.
            foreach (Option option in options.Where(o => o.Help != null))
            {
                // Names ?|Help give "/? | /Help"; an option port with ArgName n gives "/port <n>".
                string syntax = string.Join(" | ", option.Names.Select(n => "/" + n));
                if (option.ArgName != null)
                {
                    syntax += " <" + option.ArgName + ">";
                }

                // PadRight(28) lines the help texts up in one column; a longer syntax is not cut,
                // only followed by one space.
                text.AppendLine("  " + syntax.PadRight(28) + " " + option.Help);
            }

            return text.ToString();
        }
    }
}
