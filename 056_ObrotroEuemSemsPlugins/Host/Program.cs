// Example host of the EUEM SEMS plug-ins. On Windows the SEMS service loads each plug-in that is listed under
// HKLM\SOFTWARE\Obrotro\Euem\Plugins (value AssemblyFile, written by the plug-in's installer), initializes it
// with its publisher and raises the session metrics it measures. This program does that with the metrics given
// on its input, one a line, and watches root\obrotro\euem for Obrotro_Euem_Updated:
//   <Event> Name=Value ...   raises SemsEventEventArgs with those properties, e.g. "Roundtrip SessionId=1 RoundtripTimeInMS=80"
//                            (a list takes its items separated by ';')
//   query WQL                a WMI query in root\obrotro\euem, e.g. "query select * from Obrotro_Euem_RoundTrip"
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;

namespace Obrotro.Euem.Sems.Host
{
    public static class Program
    {
        /// <summary>
        /// The same WMI namespace serves both the event watcher and the query command.
        /// </summary>
        const string Namespace = @"root\obrotro\euem";
        const string PluginsKey = @"SOFTWARE\Obrotro\Euem\Plugins";

        public static int Main(string[] args)
        {
            return Run(Console.In, Console.Out);
        }

        public static int Run(TextReader input, TextWriter output)
        {
            var publisher = new SemsMetricsPublisher();
            // If no plug-in is found, the program returns 1 before any plug-in is initialized or
            // the watcher starts.
            var plugins = LoadPlugins();
            if (plugins.Count == 0)
            {
                output.WriteLine("No plug-in is installed under HKLM\\" + PluginsKey);
                return 1;
            }
            plugins.ForEach(p => p.Initialize(publisher, null));
            using (var watcher = new ManagementEventWatcher(new ManagementScope(Namespace), new EventQuery("select * from Obrotro_Euem_Updated")))
            {
                // Events come in on the watcher's thread and are written to the same output as the
                // replies from the read loop.
                watcher.EventArrived += (sender, e) => output.WriteLine(Text(e.NewEvent));
                watcher.Start();
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    // Splits the line into at most two parts: the command or event name, and the
                    // rest. For example, "Roundtrip SessionId=1 RoundtripTimeInMS=80" gives
                    // "Roundtrip" and "SessionId=1 RoundtripTimeInMS=80". A blank line leaves an
                    // empty first word and is skipped.
                    var words = line.Trim().Split(new[] { ' ' }, 2);
                    try
                    {
                        // A "query" line with no WQL has no second word, so indexing it throws and
                        // the catch below reports it.
                        if (words[0] == "query")
                            foreach (ManagementBaseObject instance in new ManagementObjectSearcher(Namespace, words[1]).Get())
                                output.WriteLine(Text(instance));
                        else if (words[0].Length > 0)
                            publisher.Raise(Metric(words[0], words.Length > 1 ? words[1] : ""));
                    }
                    catch (Exception e)
                    {
                        // When one line fails (an unknown metric class or property, a bad value, a
                        // failed query), only an error line is written and reading continues.
                        output.WriteLine("error: " + e.Message);
                    }
                }
            }
            // Plug-ins are disposed only once input has ended and the watcher is gone; plug-ins
            // that are not IDisposable are left as they are.
            plugins.OfType<IDisposable>().ToList().ForEach(p => p.Dispose());
            return 0;
        }

        static List<ISemsPublishPlugin> LoadPlugins()
        {
            var plugins = new List<ISemsPublishPlugin>();
            using (var key = Registry.LocalMachine.OpenSubKey(PluginsKey))
            {
                // A missing Plugins key gives an empty list, and a subkey without a string
                // AssemblyFile value is skipped.
                foreach (var name in key?.GetSubKeyNames() ?? new string[0])
                    using (var plugin = key.OpenSubKey(name))
                    {
                        var file = plugin.GetValue("AssemblyFile") as string;
                        if (file != null)
                            plugins.AddRange(Assembly.LoadFrom(file).GetTypes()
                                .Where(t => typeof(ISemsPublishPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                                .Select(t => (ISemsPublishPlugin)Activator.CreateInstance(t)));
                    }
            }
            return plugins;
        }

        static EventArgs Metric(string name, string values)
        {
            // The class is looked up, ignoring case, in SemsMetricEventArgs's assembly and
            // namespace, and the lookup throws when it is absent. For example, "roundtrip"
            // resolves to SemsRoundtripEventArgs.
            var type = typeof(SemsMetricEventArgs).Assembly.GetType(typeof(SemsMetricEventArgs).Namespace + ".Sems" + name + "EventArgs", true, true);
            var metric = (EventArgs)Activator.CreateInstance(type);
            // A word without '=' has no value part, so reading pair[1] throws.
            foreach (var pair in values.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split(new[] { '=' }, 2)))
            {
                var property = type.GetProperty(pair[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                               ?? throw new ArgumentException(name + " has no " + pair[0]);
                // An IEnumerable<string> property takes the ';'-split array, so "a;b" becomes two
                // items. Any other property is converted from invariant text, so "80" becomes 80.
                property.SetValue(metric, property.PropertyType == typeof(IEnumerable<string>)
                    ? pair[1].Split(';')
                    : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(pair[1]));
            }
            return metric;
        }

        /// <summary>
        /// Writes the class name followed by a Name=Value pair for each property, all separated by
        /// spaces.
        /// </summary>
        static string Text(ManagementBaseObject obj) =>
            obj.ClassPath.ClassName + " " + string.Join(" ", obj.Properties.Select(p => p.Name + "=" + p.Value));
    }
}
