// Stand-in for the WMI service itself (winmgmt and its repository), which these machines lack.
//
// Design:
// - This assembly is named System.Management and holds the namespaces System.Management (client side) and
//   System.Management.Instrumentation (WMI.NET provider side). A project references it with
//   <ProjectReference Include="..\..\stubs\System.Management\System.Management.csproj" /> and no
//   <Reference Include="System.Management" />; the compiler then binds to this assembly and the build copies it.
// - A provider enters its classes with InstrumentationManager.RegisterType(type): the class is read from its
//   attributes ([ManagementEntity] name, [ManagementKey]/[ManagementProbe] properties, [ManagementEnumerator],
//   [ManagementBind], [ManagementTask]) and filed under the namespace of the assembly's [WmiConfiguration].
//   Those attributes are System.Core's on Windows; a provider project compiles Provider/ProviderAttributes.cs
//   into itself for them (see that file), and this stand-in reads them by name.
// - Queries (ManagementObjectSearcher, ManagementObject, ManagementClass, InvokeMethod) are answered from
//   those classes by calling their enumerators, binds, probes and tasks, in the process that registered them.
// - Across processes: RegisterType also writes a line "class<TAB>assembly file<TAB>type<TAB>port" to
//   ~/.mono/wmi/<namespace>.reg (next to Mono's registry, ~/.mono/registry), the port being the one that the
//   registering process listens on (ProviderHost.cs). A query or method call from a process that has not
//   registered the class itself is carried there while that host runs, so the instances in its memory (the
//   UPM provider's Task list) are served as WMI serves them from a provider's process. With no host
//   listening, the process loads the provider assembly named there and answers from its classes in-process
//   (so a tray tool reads the HDX provider's classes, whose data comes from the machine).
// - A class that nothing registered fails as WMI does for a missing class ("Invalid class"); an instance
//   that is not there, "Not found". Nothing is made up: Win32_* classes are not served.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.Management
{
    internal static class WmiRepository
    {
        static readonly Dictionary<string, Dictionary<string, WmiClass>> table =
            new Dictionary<string, Dictionary<string, WmiClass>>(StringComparer.OrdinalIgnoreCase);

        // The namespaces that WMI itself always holds.
        static readonly string[] standardNamespaces = { "root", @"root\cimv2", @"root\default" };

        internal static string RegistrationDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "wmi");

        static string RegistrationFile(string ns) =>
            Path.Combine(RegistrationDirectory, ns.ToLowerInvariant().Replace('\\', '.').Replace('/', '.') + ".reg");

        internal static string NamespaceOf(Type type)
        {
            var config = WmiClass.Find(Attribute.GetCustomAttributes(type.Assembly), "WmiConfiguration");
            var instrumented = (Instrumentation.InstrumentedAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(Instrumentation.InstrumentedAttribute));
            return Normalize((string)WmiClass.Value(config, "Scope") ?? instrumented?.NamespaceName ?? @"root\default");
        }

        internal static string Normalize(string ns) => (ns ?? @"root\cimv2").Replace('/', '\\').Trim('\\');

        internal static void Register(Type type)
        {
            var cls = new WmiClass(type, NamespaceOf(type));
            lock (table)
            {
                Add(cls);
                var file = RegistrationFile(cls.Namespace);
                var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
                lines.RemoveAll(l => l.Split('\t')[0].Equals(cls.Name, StringComparison.OrdinalIgnoreCase));
                lines.Add(cls.Name + "\t" + type.Assembly.Location + "\t" + type.FullName + "\t" + ProviderHost.Port);
                Directory.CreateDirectory(RegistrationDirectory);
                File.WriteAllLines(file, lines);
            }
        }

        internal static void Unregister(Type type)
        {
            var cls = new WmiClass(type, NamespaceOf(type));
            lock (table)
            {
                Dictionary<string, WmiClass> classes;
                if (table.TryGetValue(cls.Namespace, out classes))
                    classes.Remove(cls.Name);
                var file = RegistrationFile(cls.Namespace);
                if (!File.Exists(file))
                    return;
                var lines = File.ReadAllLines(file).Where(l => !l.Split('\t')[0].Equals(cls.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (lines.Length > 0)
                    File.WriteAllLines(file, lines);
                else
                    File.Delete(file);
                if (!Directory.EnumerateFileSystemEntries(RegistrationDirectory).Any())
                    Directory.Delete(RegistrationDirectory);
            }
        }

        static void Add(WmiClass cls)
        {
            Dictionary<string, WmiClass> classes;
            if (!table.TryGetValue(cls.Namespace, out classes))
                table[cls.Namespace] = classes = new Dictionary<string, WmiClass>(StringComparer.OrdinalIgnoreCase);
            classes[cls.Name] = cls;
        }

        internal static bool NamespaceExists(string ns)
        {
            ns = Normalize(ns);
            lock (table)
            {
                Dictionary<string, WmiClass> classes;
                return standardNamespaces.Contains(ns, StringComparer.OrdinalIgnoreCase)
                    || (table.TryGetValue(ns, out classes) && classes.Count > 0)
                    || (File.Exists(RegistrationFile(ns)) && File.ReadAllLines(RegistrationFile(ns)).Any(l => l.Length > 0));
            }
        }

        /// <summary>The class registered in this process, else the one a provider host filed, served by that host while it
        /// listens; null if none.</summary>
        internal static WmiClass Find(string ns, string className)
        {
            ns = Normalize(ns);
            lock (table)
            {
                Dictionary<string, WmiClass> classes;
                WmiClass cls;
                if (table.TryGetValue(ns, out classes) && classes.TryGetValue(className, out cls))
                    return cls;
                var file = RegistrationFile(ns);
                if (!File.Exists(file))
                    return null;
                var line = File.ReadAllLines(file).Select(l => l.Split('\t'))
                    .FirstOrDefault(f => f.Length >= 3 && f[0].Equals(className, StringComparison.OrdinalIgnoreCase));
                if (line == null || !File.Exists(line[1]))
                    return null;
                var name = AssemblyName.GetAssemblyName(line[1]).FullName;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name)
                               ?? Assembly.LoadFrom(line[1]);
                cls = new WmiClass(assembly.GetType(line[2], true), ns);
                if (line.Length > 3 && ProviderHost.Listening(int.Parse(line[3])))
                    cls.Port = int.Parse(line[3]);
                return cls;
            }
        }

        internal static WmiClass FindOrFail(string ns, string className)
        {
            if (!NamespaceExists(ns))
                throw new ManagementException(ManagementStatus.InvalidNamespace);
            return Find(ns, className) ?? throw new ManagementException(ManagementStatus.InvalidClass);
        }

        internal static List<ManagementBaseObject> Query(ManagementScope scope, string wql)
        {
            scope.Connect();
            var query = WqlSelect.Parse(wql);
            var cls = FindOrFail(scope.Path.NamespacePath, query.ClassName);
            if (cls.Port != 0)
                return ProviderHost.Query(cls, wql);
            var result = new List<ManagementBaseObject>();
            foreach (var instance in cls.Enumerate())
            {
                var obj = cls.Snapshot(instance);
                if (query.Matches(obj))
                    result.Add(query.Select(obj, cls));
            }
            return result;
        }

        /// <summary>Runs a provider's own code; a fault in it reaches the caller as WMI reports a provider failure.</summary>
        internal static object Call(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                throw new ManagementException(ManagementStatus.Failed, e.InnerException);
            }
        }
    }
}
