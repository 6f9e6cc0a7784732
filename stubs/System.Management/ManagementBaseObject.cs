// Stand-in for System.Management.ManagementBaseObject, PropertyData and PropertyDataCollection: a WMI object
// as the client sees it, a class name and its named property values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// A class name, namespace and case-insensitive list of named values; system properties go
    /// through the indexer, all else through Properties.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName, Namespace;

        internal ManagementBaseObject(string className, string ns)
        {
            ClassName = className;
            Namespace = ns;
        }

        internal readonly PropertyDataCollection properties = new PropertyDataCollection();

        public virtual PropertyDataCollection Properties => properties;

        public virtual ManagementPath ClassPath =>
            new ManagementPath { Server = Environment.MachineName, NamespacePath = Namespace, ClassName = ClassName };

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public object GetPropertyValue(string propertyName)
        {
            switch (propertyName.ToUpperInvariant())
            {
                // Only __CLASS, __NAMESPACE and __PATH are answered here; other system properties
                // such as __RELPATH or __SERVER fall through to Properties and fail with Not
                // found, while WMI supplies them.
                case "__CLASS": return ClassName;
                case "__NAMESPACE": return Namespace;
                case "__PATH": return (this as ManagementObject)?.Path.Path;
            }
            return Properties[propertyName].Value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Properties[propertyName].Value = propertyValue;
        }

        public override string ToString() => ClassPath.Path;

        public virtual void Dispose()
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        readonly List<PropertyData> list = new List<PropertyData>();

        public int Count => list.Count;

        /// <summary>A property the object does not have fails as in WMI: "Not found".</summary>
        public virtual PropertyData this[string propertyName] =>
            list.FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ManagementException(ManagementStatus.NotFound);

        public virtual void Add(string propertyName, object propertyValue)
        {
            list.Add(new PropertyData(propertyName, propertyValue));
        }

        public virtual void Remove(string propertyName)
        {
            list.RemoveAll(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<PropertyData> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}
