// Stand-in for System.Management.ManagementObject and ManagementClass: an instance or a class of a provider
// registered with the WMI stand-in (see WmiRepository.cs), bound by path and able to run its [ManagementTask]s.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        internal WmiClass Class;
        internal object Instance;
        ManagementPath path;
        ManagementScope scope;
        bool bound;

        public ManagementObject() : base(null, null)
        {
            path = new ManagementPath();
        }

        public ManagementObject(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementObject(ManagementPath path) : this(null, path, null)
        {
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null, null)
        {
            this.scope = scope;
            this.path = path;
            Options = options ?? new ObjectGetOptions();
        }

        internal ManagementObject(WmiClass cls, object instance) : base(cls.Name, cls.Namespace)
        {
            Class = cls;
            Instance = instance;
            bound = true;
            Options = new ObjectGetOptions();
        }

        /// <summary>Options.Timeout is kept but not needed.</summary>
        public ObjectGetOptions Options { get; set; }

        public virtual ManagementPath Path
        {
            get { return path; }
            set { path = value; bound = false; }
        }

        internal ManagementScope Scope =>
            scope ?? new ManagementScope(new ManagementPath { Server = path.Server, NamespacePath = path.NamespacePath ?? ManagementPath.DefaultPath.NamespacePath });

        internal void SetPath()
        {
            var keys = Class.Members.Where(m => Class.Keys.Contains(m.Key)).Select(m => m.Key + "=" + Literal(properties[m.Key].Value));
            path = new ManagementPath
            {
                Server = Environment.MachineName,
                NamespacePath = Class.Namespace,
                RelativePath = Class.Singleton ? Class.Name + "=@" : keys.Any() ? Class.Name + "." + string.Join(",", keys) : Class.Name
            };
        }

        static string Literal(object value) =>
            value is string s ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : Convert.ToString(value, Globalization.CultureInfo.InvariantCulture);

        /// <summary>Binds to the instance that Path names, the way WMI does on first use.</summary>
        internal virtual void Bind()
        {
            if (bound)
                return;
            Scope.Connect();
            var cls = WmiRepository.FindOrFail(Scope.Path.NamespacePath, path.ClassName);
            var copy = cls.Port != 0 ? ProviderHost.Get(cls, path) : cls.Snapshot(cls.Bind(path.Keys));
            Class = cls;
            Instance = copy.Instance;
            ClassName = cls.Name;
            Namespace = cls.Namespace;
            properties.ToList().ForEach(p => properties.Remove(p.Name));
            copy.properties.ToList().ForEach(p => properties.Add(p.Name, p.Value));
            this.path = copy.path;
            bound = true;
        }

        public override PropertyDataCollection Properties
        {
            get
            {
                if (!bound && path != null && path.ClassName != null)
                    Bind();
                return properties;
            }
        }

        public void Get()
        {
            bound = false;
            Bind();
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Bind();
            return Class.InParameters(methodName);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Bind();
            // InvokeMethod's options argument is not read here.
            return Class.Port != 0 ? ProviderHost.Call(Class, Path, this is ManagementClass, methodName, inParameters)
                : Class.Invoke(Instance, methodName, inParameters);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path)
        {
        }

        public ManagementClass(ManagementPath path) : base(path)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
        }

        /// <summary>The class's instances, as a query for all of them answers (081 reads Win32_* classes this way).</summary>
        public ManagementObjectCollection GetInstances() =>
            new ManagementObjectSearcher(Scope, new ObjectQuery("select * from " + Path.ClassName)).Get();

        /// <summary>A class binds to its schema: its properties are there, with no values.</summary>
        internal override void Bind()
        {
            // Once bound the class is never reread, since later calls return while Class is set,
            // so Get on a ManagementClass keeps the first schema.
            if (Class != null)
                return;
            Scope.Connect();
            Class = WmiRepository.FindOrFail(Scope.Path.NamespacePath, Path.ClassName);
            ClassName = Class.Name;
            Namespace = Class.Namespace;
            Class.Members.ForEach(m => properties.Add(m.Key, null));
        }

        public override PropertyDataCollection Properties
        {
            get
            {
                Bind();
                return properties;
            }
        }
    }
}
