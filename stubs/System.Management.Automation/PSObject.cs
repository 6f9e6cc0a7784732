// Stand-in for PowerShell's PSObject and its property members: an object whose properties are those of the object
// it wraps (read by reflection), as PowerShell adapts a .NET object.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        /// <summary>
        /// Null is accepted here and through AsPSObject, and ToString then throws
        /// NullReferenceException; PowerShell's constructor throws ArgumentNullException for null.
        /// </summary>
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get
            {
                return new PSMemberInfoCollection<PSPropertyInfo>(BaseObject.GetType().GetProperties()
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Select(p => new PSPropertyInfo(p.Name, () => p.GetValue(BaseObject))));
            }
        }

        public static PSObject AsPSObject(object obj)
        {
            return obj as PSObject ?? new PSObject(obj);
        }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }

    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }

        public abstract object Value { get; set; }
    }

    public class PSPropertyInfo : PSMemberInfo
    {
        private readonly Func<object> getter;

        internal PSPropertyInfo(string name, Func<object> getter)
        {
            Name = name;
            this.getter = getter;
        }

        public override object Value
        {
            get
            {
                try
                {
                    return getter();
                }
                catch (Exception ex)
                {
                    throw new GetValueInvocationException(ex.Message, ex);
                }
            }
            // Setting always throws SetValueException in this stub, even for a writable public
            // property of the base object, which PowerShell would set.
            set { throw new SetValueException("The property " + Name + " cannot be set."); }
        }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> members;

        internal PSMemberInfoCollection(IEnumerable<T> members)
        {
            this.members = members.ToList();
        }

        /// <summary>The member of that name (case-insensitive), or null as PowerShell returns.</summary>
        public T this[string name]
        {
            get { return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace System.Management.Automation
{
    /// <summary>A user name and password that a script is given (081's call-home scripts).</summary>
    public sealed class PSCredential
    {
        public PSCredential(string userName, Security.SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public Security.SecureString Password { get; }
    }
}
