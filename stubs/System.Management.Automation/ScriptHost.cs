// Stand-in for the PowerShell engine with the App-V client module: runs the scripts and commands that the App-V code
// gives it (statements, pipelines, "(...).Method()", Where-Object, Select-Object, Import-Module) and answers the App-V
// client cmdlets from the client state (ClientState.cs). Each script is recorded. Any other command is not found.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AppVClientStandIn;

namespace System.Management.Automation
{
    internal static class ScriptHost
    {
        private delegate IEnumerable<object> Cmdlet(Parameters parameters, List<object> input, List<ErrorRecord> errors);

        /// <summary>
        /// Get-AppvVirtualProcess always outputs nothing here, where App-V lists running virtual
        /// processes; names match case-insensitively, as PowerShell command names do.
        /// </summary>
        private static readonly Dictionary<string, Cmdlet> AppVClientCmdlets = new Dictionary<string, Cmdlet>(StringComparer.OrdinalIgnoreCase)
        {
            ["Get-AppvPublishingServer"] = GetPublishingServer,
            ["Add-AppvPublishingServer"] = AddPublishingServer,
            ["Remove-AppvPublishingServer"] = RemovePublishingServer,
            ["Sync-AppvPublishingServer"] = SyncPublishingServer,
            ["Get-AppvClientPackage"] = GetClientPackage,
            ["Add-AppvClientPackage"] = AddClientPackage,
            ["Set-AppvClientPackage"] = SetClientPackage,
            ["Remove-AppvClientPackage"] = RemoveClientPackage,
            ["Publish-AppvClientPackage"] = (p, i, e) => PublishClientPackage(p, i, e, true),
            ["Unpublish-AppvClientPackage"] = (p, i, e) => PublishClientPackage(p, i, e, false),
            ["Get-AppvClientConnectionGroup"] = GetConnectionGroup,
            ["Add-AppvClientConnectionGroup"] = AddConnectionGroup,
            ["Remove-AppvClientConnectionGroup"] = RemoveConnectionGroup,
            ["Enable-AppvClientConnectionGroup"] = (p, i, e) => EnableConnectionGroup(p, i, e, true),
            ["Disable-AppvClientConnectionGroup"] = (p, i, e) => EnableConnectionGroup(p, i, e, false),
            ["Get-AppvClientConfiguration"] = GetClientConfiguration,
            ["Set-AppvClientConfiguration"] = SetClientConfiguration,
            ["Get-AppvVirtualProcess"] = (p, i, e) => Enumerable.Empty<object>(),
        };

        internal static bool ImportModule(Runspace runspace, string module)
        {
            // Only a module named AppvClient loads (for a path, its file name without extension
            // counts); every other name fails, even one PowerShell would find on its module path.
            var name = Path.GetFileNameWithoutExtension(module.Replace('\\', '/'));
            if (!string.Equals(name, "AppvClient", StringComparison.OrdinalIgnoreCase))
                return false;
            runspace.LoadedModules.Add(name);
            return true;
        }

        /// <summary>Runs the commands as one pipeline (a script runs its statements); cmdlet errors go to errors.</summary>
        internal static Collection<PSObject> Invoke(Runspace runspace, IEnumerable<Command> commands, List<ErrorRecord> errors)
        {
            var input = new List<object>();
            foreach (var command in commands)
            {
                ClientState.Record(command.IsScript ? command.CommandText
                    : command.CommandText + string.Concat(command.Parameters.Select(p => " -" + p.Key + " " + p.Value)));
                if (command.IsScript)
                {
                    input = Split(command.CommandText, '\n', ';').SelectMany(s => RunPipeline(runspace, s, errors)).ToList();
                }
                else
                {
                    var parameters = new Parameters();
                    command.Parameters.ForEach(p => parameters.Named[p.Key.TrimStart('-')] = p.Value);
                    input = RunCommand(runspace, command.CommandText, parameters, input, errors).ToList();
                }
            }

            return new Collection<PSObject>(input.Select(PSObject.AsPSObject).ToList());
        }

        /// <summary>
        /// Unlike PowerShell, script blocks, variable assignment and operators are not understood
        /// here: $x = 1 runs as a command named $x and gives a not-found error.
        /// </summary>
        private static List<object> RunPipeline(Runspace runspace, string statement, List<ErrorRecord> errors)
        {
            var input = new List<object>();
            foreach (var element in Split(statement, '|'))
            {
                var text = element.Trim();
                if (text.StartsWith("(", StringComparison.Ordinal))
                {
                    var close = MatchingParenthesis(text);
                    var inner = RunPipeline(runspace, text.Substring(1, close - 1), errors);
                    // Only a parameterless method call may follow the parentheses; PowerShell also
                    // takes arguments and property access here.
                    var call = Regex.Match(text.Substring(close + 1), @"^\s*\.(\w+)\(\)\s*$");
                    if (!call.Success)
                        throw new ParseException("Unexpected token in expression: " + text);
                    // The method is looked up by exact-case name on each output object, and a
                    // missing one gives NullReferenceException; PowerShell matches method names
                    // case-insensitively and reports a missing method as a method invocation
                    // error.
                    input = inner.SelectMany(o => Unroll(Base(o).GetType().GetMethod(call.Groups[1].Value).Invoke(Base(o), null))).ToList();
                    continue;
                }

                var tokens = Tokenize(text);
                input = RunCommand(runspace, (string)tokens[0], Parameters.Parse(tokens.Skip(1)), input, errors).ToList();
            }

            return input;
        }

        private static IEnumerable<object> RunCommand(Runspace runspace, string name, Parameters parameters, List<object> input, List<ErrorRecord> errors)
        {
            switch (name.ToLowerInvariant())
            {
                case "import-module":
                    var module = (string)parameters.Get("Name", 0);
                    if (!ImportModule(runspace, module))
                        errors.Add(Error("The specified module '" + module + "' was not loaded because no valid module file was found.", "Modules_ModuleNotFound", ErrorCategory.ObjectNotFound, module));
                    return Enumerable.Empty<object>();
                case "where":
                case "where-object":
                    // Only the -Like and -eq comparisons exist, and -eq compares both sides as
                    // strings, so a value 1 does not equal '01', where PowerShell converts the
                    // right side to the left's type and finds them equal.
                    return input.Where(o => Matches(Property(o, (string)parameters.Get("Property", 0)), parameters)).ToList();
                case "select":
                case "select-object":
                    // An absent property yields nothing here, where PowerShell's -ExpandProperty
                    // writes a property-not-found error; other Select-Object forms throw
                    // ParameterBindingException out of Invoke.
                    return input.SelectMany(o => Unroll(Property(o, (string)parameters.Get("ExpandProperty")))).ToList();
            }

            if (runspace.LoadedModules.Contains("AppvClient") && AppVClientCmdlets.TryGetValue(name, out var cmdlet))
            {
                try
                {
                    return cmdlet(parameters, input, errors).ToList();
                }
                catch (ParameterBindingException ex)
                {
                    // A binding failure becomes a non-terminating error and the command outputs
                    // nothing; PowerShell's Invoke throws ParameterBindingException for it.
                    errors.Add(Error(ex.Message, "ParameterBinding," + name, ErrorCategory.InvalidArgument, name, ex));
                    return Enumerable.Empty<object>();
                }
            }

            // Reported as a non-terminating error even for a command added by AddCommand, where
            // PowerShell's Invoke throws CommandNotFoundException.
            errors.Add(Error("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.",
                "CommandNotFoundException", ErrorCategory.ObjectNotFound, name, new CommandNotFoundException(name)));
            return Enumerable.Empty<object>();
        }

        private static bool Matches(object value, Parameters parameters)
        {
            if (parameters.Has("Like"))
                return value != null && Wildcard((string)parameters.Get("Like")).IsMatch(value.ToString());
            if (parameters.Has("eq"))
                return string.Equals(value?.ToString(), parameters.Get("eq")?.ToString(), StringComparison.OrdinalIgnoreCase);
            throw new ParameterBindingException("Where-Object takes -Like or -eq here.");
        }

        // The App-V client cmdlets.

        private static IEnumerable<object> GetPublishingServer(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            return ClientState.Load().PublishingServers
                .Where(s => !p.Has("ServerId") || s.Id == p.Int("ServerId"))
                .Where(s => !p.Has("Name") || Wildcard(p.String("Name")).IsMatch(s.Name)).ToList();
        }

        private static IEnumerable<object> AddPublishingServer(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            return ClientState.Change(state =>
            {
                if (state.PublishingServers.Any(s => string.Equals(s.Name, p.String("Name"), StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add(Error("A publishing server named '" + p.String("Name") + "' already exists.", "AddPublishingServer", ErrorCategory.ResourceExists, p.String("Name")));
                    return new object[0];
                }

                var server = new PublishingServer
                {
                    Id = state.PublishingServers.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1,
                    Name = p.String("Name"),
                    URL = p.String("URL"),
                    GlobalRefreshEnabled = p.Bool("GlobalRefreshEnabled"),
                    GlobalRefreshOnLogon = p.Bool("GlobalRefreshOnLogon"),
                    GlobalRefreshInterval = p.Has("GlobalRefreshInterval") ? p.Int("GlobalRefreshInterval") : 0,
                    GlobalRefreshIntervalUnit = p.Unit("GlobalRefreshIntervalUnit"),
                    UserRefreshEnabled = p.Bool("UserRefreshEnabled"),
                    UserRefreshOnLogon = p.Bool("UserRefreshOnLogon"),
                    UserRefreshInterval = p.Has("UserRefreshInterval") ? p.Int("UserRefreshInterval") : 0,
                    UserRefreshIntervalUnit = p.Unit("UserRefreshIntervalUnit"),
                };
                state.PublishingServers.Add(server);
                return new object[] { server };
            });
        }

        private static IEnumerable<object> RemovePublishingServer(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            var ids = p.Has("ServerId") ? new[] { p.Int("ServerId") } : input.Select(Base).OfType<PublishingServer>().Select(s => s.Id).ToArray();
            ClientState.Change(state =>
            {
                foreach (var id in ids)
                {
                    if (state.PublishingServers.RemoveAll(s => s.Id == id) == 0)
                        errors.Add(Error("No publishing server has the id " + id + ".", "RemovePublishingServer", ErrorCategory.ObjectNotFound, id));
                }
            });
            return new object[0];
        }

        private static IEnumerable<object> SyncPublishingServer(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            // Every matched or piped server gets an error and its URL is never contacted, where
            // App-V's cmdlet refreshes the client from the server.
            foreach (var server in GetPublishingServer(p, input, errors).Concat(input.Select(Base)).OfType<PublishingServer>())
                errors.Add(Error("The publishing server " + server.URL + " could not be reached: no publishing server runs on this machine.", "SyncPublishingServer", ErrorCategory.InvalidOperation, server.Name));
            return new object[0];
        }

        private static IEnumerable<object> GetClientPackage(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            return ClientState.Load().Packages
                .Where(k => p.Has("All") || k.IsPublishedGlobally || k.IsPublishedToUser)
                .Where(k => !p.Has("PackageId") || k.PackageId == p.Guid("PackageId"))
                .Where(k => !p.Has("VersionId") || k.VersionId == p.Guid("VersionId"))
                .Where(k => !p.Has("Name") && p.Positional.Count == 0 || Wildcard((string)p.Get("Name", 0)).IsMatch(k.Name)).ToList();
        }

        /// <summary>Adds the package that an .appv file holds, named by the identity in its AppxManifest.xml.</summary>
        private static IEnumerable<object> AddClientPackage(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            var path = p.String("Path");
            XElement identity;
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                using (var manifest = zip.GetEntry("AppxManifest.xml").Open())
                    identity = XDocument.Load(manifest).Root.Elements().First(e => e.Name.LocalName == "Identity");
            }
            catch (Exception ex)
            {
                errors.Add(Error("Application Virtualization Service failed to add the package " + path + ": " + ex.Message, "AddPackage", ErrorCategory.InvalidArgument, path, ex));
                return new object[0];
            }

            string Attribute(string name) => identity.Attributes().First(a => a.Name.LocalName == name).Value;
            return ClientState.Change(state =>
            {
                var package = state.Packages.FirstOrDefault(k => k.PackageId == Guid.Parse(Attribute("PackageId")) && k.VersionId == Guid.Parse(Attribute("VersionId")));
                if (package == null)
                {
                    package = new ClientPackage { PackageId = Guid.Parse(Attribute("PackageId")), VersionId = Guid.Parse(Attribute("VersionId")), Name = Attribute("Name"), Version = Attribute("Version") };
                    state.Packages.Add(package);
                    Directory.CreateDirectory(state.PackageFolder(package));
                }

                package.Path = path;
                package.DynamicDeploymentConfiguration = p.String("DynamicDeploymentConfiguration");
                return new object[] { package };
            });
        }

        private static IEnumerable<object> SetClientPackage(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            return ChangePackages(p, input, errors, k =>
            {
                if (p.Has("Path"))
                    k.Path = p.String("Path");
                if (p.Has("DynamicDeploymentConfiguration"))
                    k.DynamicDeploymentConfiguration = p.String("DynamicDeploymentConfiguration");
            });
        }

        private static IEnumerable<object> PublishClientPackage(Parameters p, List<object> input, List<ErrorRecord> errors, bool publish)
        {
            return ChangePackages(p, input, errors, k =>
            {
                if (p.Has("Global"))
                    k.IsPublishedGlobally = publish;
                else
                    k.IsPublishedToUser = publish;
            });
        }

        private static IEnumerable<object> RemoveClientPackage(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            var removed = ChangePackages(p, input, errors, k => { });
            ClientState.Change(state =>
            {
                removed.Where(k => Directory.Exists(state.PackageFolder(k))).ToList().ForEach(k => Directory.Delete(state.PackageFolder(k), true));
                state.Packages.RemoveAll(k => removed.Any(r => r.PackageId == k.PackageId && r.VersionId == k.VersionId));
            });
            return new object[0];
        }

        /// <summary>Changes the packages named by -PackageId/-VersionId, or those piped in, and returns them.</summary>
        private static List<ClientPackage> ChangePackages(Parameters p, List<object> input, List<ErrorRecord> errors, Action<ClientPackage> change)
        {
            var keys = p.Has("PackageId")
                ? new[] { Tuple.Create(p.Guid("PackageId"), p.Has("VersionId") ? p.Guid("VersionId") : (Guid?)null) }
                : input.Select(Base).OfType<ClientPackage>().Select(k => Tuple.Create(k.PackageId, (Guid?)k.VersionId)).ToArray();
            return ClientState.Change(state =>
            {
                var changed = new List<ClientPackage>();
                foreach (var key in keys)
                {
                    var found = state.Packages.Where(k => k.PackageId == key.Item1 && (key.Item2 == null || k.VersionId == key.Item2)).ToList();
                    if (found.Count == 0)
                        errors.Add(Error("No package with id " + key.Item1 + " and version " + key.Item2 + " was found.", "PackageNotFound", ErrorCategory.ObjectNotFound, key.Item1));
                    found.ForEach(change);
                    changed.AddRange(found);
                }

                return changed;
            });
        }

        private static IEnumerable<object> GetConnectionGroup(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            return ClientState.Load().ConnectionGroups
                .Where(g => p.Has("All") || g.IsEnabledGlobally || g.IsEnabledToUser)
                .Where(g => !p.Has("GroupId") || g.GroupId == p.Guid("GroupId"))
                .Where(g => !p.Has("VersionId") || g.VersionId == p.Guid("VersionId"))
                .Where(g => !p.Has("Name") && p.Positional.Count == 0 || Wildcard((string)p.Get("Name", 0)).IsMatch(g.Name)).ToList();
        }

        /// <summary>Adds the connection group that a connection group XML file describes; its packages must be on the client.</summary>
        private static IEnumerable<object> AddConnectionGroup(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            var path = p.String("Path");
            XElement root;
            try
            {
                root = XDocument.Load(path).Root;
            }
            catch (Exception ex)
            {
                errors.Add(Error("The connection group file " + path + " could not be read: " + ex.Message, "AddConnectionGroup", ErrorCategory.InvalidArgument, path, ex));
                return new object[0];
            }

            var group = new ConnectionGroup
            {
                GroupId = Guid.Parse((string)root.Attribute("AppConnectionGroupId")),
                VersionId = Guid.Parse((string)root.Attribute("VersionId")),
                Name = (string)root.Attribute("DisplayName"),
                Priority = (int?)root.Attribute("Priority") ?? 0,
                Packages = root.Descendants().Where(e => e.Name.LocalName == "Package").Select(e => new PackageReference
                {
                    PackageId = Guid.Parse((string)e.Attribute("PackageId")),
                    VersionId = (string)e.Attribute("VersionId"),
                    IsOptional = (bool?)e.Attribute("IsOptional") ?? false,
                }).ToList(),
            };
            return ClientState.Change(state =>
            {
                group.Owner = state;
                var missing = group.Packages.Where(r => !r.IsOptional && !group.GetPackages().Any(k => k.PackageId == r.PackageId)).ToList();
                if (missing.Any())
                {
                    errors.Add(Error("The connection group " + group.Name + " names a package that is not on this client: " + missing[0].PackageId, "AddConnectionGroup", ErrorCategory.ObjectNotFound, group.Name));
                    return new object[0];
                }

                state.ConnectionGroups.RemoveAll(g => g.GroupId == group.GroupId && g.VersionId == group.VersionId);
                state.ConnectionGroups.Add(group);
                return new object[] { group };
            });
        }

        private static IEnumerable<object> RemoveConnectionGroup(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            var removed = ChangeConnectionGroups(p, input, errors, g => { });
            ClientState.Change(state => state.ConnectionGroups.RemoveAll(g => removed.Any(r => r.GroupId == g.GroupId && r.VersionId == g.VersionId)));
            return new object[0];
        }

        private static IEnumerable<object> EnableConnectionGroup(Parameters p, List<object> input, List<ErrorRecord> errors, bool enable)
        {
            return ChangeConnectionGroups(p, input, errors, g =>
            {
                if (p.Has("UserSID") || !p.Has("Global"))
                    g.IsEnabledToUser = enable;
                if (p.Has("Global"))
                    g.IsEnabledGlobally = enable;
            });
        }

        private static List<ConnectionGroup> ChangeConnectionGroups(Parameters p, List<object> input, List<ErrorRecord> errors, Action<ConnectionGroup> change)
        {
            return ClientState.Change(state =>
            {
                var found = p.Has("GroupId")
                    ? state.ConnectionGroups.Where(g => g.GroupId == p.Guid("GroupId") && (!p.Has("VersionId") || g.VersionId == p.Guid("VersionId"))).ToList()
                    : p.Has("Name")
                        ? state.ConnectionGroups.Where(g => Wildcard(p.String("Name")).IsMatch(g.Name)).ToList()
                        : state.ConnectionGroups.Where(g => input.Select(Base).OfType<ConnectionGroup>().Any(i => i.GroupId == g.GroupId && i.VersionId == g.VersionId)).ToList();
                if (found.Count == 0)
                    errors.Add(Error("No connection group matches the request.", "ConnectionGroupNotFound", ErrorCategory.ObjectNotFound, null));
                found.ForEach(change);
                return found;
            });
        }

        private static IEnumerable<object> GetClientConfiguration(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            return ClientState.Load().Configuration.Where(c => !p.Has("Name") && p.Positional.Count == 0 || Wildcard((string)p.Get("Name", 0)).IsMatch(c.Name)).ToList();
        }

        private static IEnumerable<object> SetClientConfiguration(Parameters p, List<object> input, List<ErrorRecord> errors)
        {
            ClientState.Change(state =>
            {
                // Every named argument becomes a setting under its own name, common ones such as
                // -Verbose included, while PowerShell rejects a parameter the cmdlet does not
                // define.
                foreach (var setting in p.Named)
                {
                    state.Configuration.RemoveAll(c => string.Equals(c.Name, setting.Key, StringComparison.OrdinalIgnoreCase));
                    state.Configuration.Add(new ConfigurationSetting { Name = setting.Key, Value = Convert.ToString(setting.Value) });
                }
            });
            return new object[0];
        }

        // The language: statements, pipelines, tokens and parameters.

        private static object Base(object o)
        {
            return (o as PSObject)?.BaseObject ?? o;
        }

        private static object Property(object o, string name)
        {
            return Base(o).GetType().GetProperty(name, Reflection.BindingFlags.Public | Reflection.BindingFlags.Instance | Reflection.BindingFlags.IgnoreCase)?.GetValue(Base(o));
        }

        private static IEnumerable<object> Unroll(object value)
        {
            if (value == null)
                return new object[0];
            // Any non-string IEnumerable is enumerated, a dictionary too, while PowerShell passes
            // a dictionary down the pipeline as one object.
            return value is IEnumerable e && !(value is string) ? e.Cast<object>() : new[] { value };
        }

        private static Regex Wildcard(string pattern)
        {
            // Only * and ? are wildcards; PowerShell's [a-z] ranges and backtick escapes are
            // matched literally here.
            return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        private static ErrorRecord Error(string message, string id, ErrorCategory category, object target, Exception inner = null)
        {
            return new ErrorRecord(inner as RuntimeException ?? new RuntimeException(message, inner), id, category, target) { ErrorDetails = new ErrorDetails(message) };
        }

        private static int MatchingParenthesis(string text)
        {
            var depth = 0;
            for (var i = 0; i < text.Length; i++)
            {
                i = SkipQuoted(text, i);
                if (text[i] == '(')
                    depth++;
                else if (text[i] == ')' && --depth == 0)
                    return i;
            }

            throw new ParseException("Missing closing ')' in expression.");
        }

        /// <summary>Moves past a quoted string that starts at i; returns the index of its closing quote.</summary>
        private static int SkipQuoted(string text, int i)
        {
            var quote = text[i];
            if (quote != '\'' && quote != '"')
                return i;
            for (i++; i < text.Length; i++)
            {
                if (text[i] == quote && (i + 1 >= text.Length || text[i + 1] != quote))
                    return i;
                if (text[i] == quote)
                    i++;
            }

            throw new ParseException("The string is missing the terminator: " + quote);
        }

        /// <summary>Splits at the separators that stand outside quotes and parentheses; empty parts are dropped.</summary>
        private static List<string> Split(string text, params char[] separators)
        {
            var parts = new List<string>();
            var depth = 0;
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                i = SkipQuoted(text, i);
                if (text[i] == '(')
                    depth++;
                else if (text[i] == ')')
                    depth--;
                else if (depth == 0 && separators.Contains(text[i]))
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }

            parts.Add(text.Substring(start));
            // Dropping empty parts also accepts a | | b as a two-command pipeline, which
            // PowerShell rejects as an empty pipe element.
            return parts.Where(s => s.Trim().Length > 0).ToList();
        }

        /// <summary>The words of a command: quoted strings unquoted, $true/$false/$null as values, -Name kept as text.</summary>
        private static List<object> Tokenize(string text)
        {
            var tokens = new List<object>();
            var i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    i++;
                    continue;
                }

                var start = i;
                if (text[i] == '\'' || text[i] == '"')
                {
                    i = SkipQuoted(text, i) + 1;
                    var quote = text[start].ToString();
                    // A doubled quote is the only escape: backtick escapes and $variable expansion
                    // inside double quotes, which PowerShell performs, stay as text here.
                    tokens.Add(new Quoted(text.Substring(start + 1, i - start - 2).Replace(quote + quote, quote)));
                    continue;
                }

                while (i < text.Length && !char.IsWhiteSpace(text[i]))
                    i++;
                var word = text.Substring(start, i - start);
                tokens.Add(word.Equals("$true", StringComparison.OrdinalIgnoreCase) ? true
                    : word.Equals("$false", StringComparison.OrdinalIgnoreCase) ? (object)false
                    : word.Equals("$null", StringComparison.OrdinalIgnoreCase) ? null : word);
            }

            // A quoted first word throws ParseException, while PowerShell runs a statement that
            // starts with a string as an expression that outputs it.
            if (tokens.Count == 0 || !(tokens[0] is string))
                throw new ParseException("Expected a command name: " + text);
            return tokens;
        }

        private sealed class Quoted
        {
            public readonly string Text;

            public Quoted(string text)
            {
                Text = text;
            }
        }

        private sealed class Parameters
        {
            public readonly Dictionary<string, object> Named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly List<object> Positional = new List<object>();

            public static Parameters Parse(IEnumerable<object> tokens)
            {
                var parameters = new Parameters();
                string pending = null;
                foreach (var token in tokens)
                {
                    if (token is string word && word.StartsWith("-", StringComparison.Ordinal) && word.Length > 1 && !char.IsDigit(word[1]))
                    {
                        if (pending != null)
                            parameters.Named[pending] = true;
                        // Only the spaced form -Name: value works; written as -Global:$false the
                        // whole word becomes a parameter name, where PowerShell binds $false to
                        // -Global.
                        pending = word.Substring(1).TrimEnd(':');
                        continue;
                    }

                    var value = token is Quoted q ? q.Text : token;
                    if (pending != null)
                        parameters.Named[pending] = value;
                    else
                        parameters.Positional.Add(value);
                    pending = null;
                }

                if (pending != null)
                    parameters.Named[pending] = true;
                return parameters;
            }

            public bool Has(string name)
            {
                return Find(name) != null;
            }

            /// <summary>The named value (a unique prefix of its name will do, as in PowerShell), else the positional one.</summary>
            public object Get(string name, int position = -1)
            {
                var key = Find(name);
                if (key != null)
                    return Named[key];
                if (position >= 0 && position < Positional.Count)
                    return Positional[position];
                throw new ParameterBindingException("Missing an argument for parameter '" + name + "'.");
            }

            public string String(string name)
            {
                return Has(name) ? Convert.ToString(Get(name)) : null;
            }

            public int Int(string name)
            {
                return Convert.ToInt32(Get(name), Globalization.CultureInfo.InvariantCulture);
            }

            public bool Bool(string name)
            {
                if (!Has(name))
                    return false;
                var value = Get(name);
                return value is bool b ? b : Convert.ToInt32(value, Globalization.CultureInfo.InvariantCulture) != 0;
            }

            public string Unit(string name)
            {
                var value = String(name);
                return value == null || value == "1" || value.Equals("Day", StringComparison.OrdinalIgnoreCase) ? "Day" : value == "0" ? "Hour" : value;
            }

            public Guid Guid(string name)
            {
                if (!System.Guid.TryParse(String(name), out var guid))
                    throw new ParameterBindingException("Cannot convert '" + String(name) + "' to System.Guid for parameter '" + name + "'.");
                return guid;
            }

            private string Find(string name)
            {
                if (Named.ContainsKey(name))
                    return name;
                var prefixes = Named.Keys.Where(k => name.StartsWith(k, StringComparison.OrdinalIgnoreCase)).ToList();
                // When two supplied names both start the requested one, such as -G and -Gl for
                // Global, neither counts and the parameter reads as absent; PowerShell rejects a
                // parameter bound twice as a binding error.
                return prefixes.Count == 1 ? prefixes[0] : null;
            }
        }
    }

    public class ParseException : RuntimeException
    {
        public ParseException(string message) : base(message) { }
    }

    public class ParameterBindingException : RuntimeException
    {
        public ParameterBindingException(string message) : base(message) { }
    }
}
