using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A bag of named values over a dictionary; converts both ways to that dictionary without copying, which is
    /// how the hub's contracts carry it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
    public sealed class DynamicProperties
    {
        [DataMember(Name = "Properties", Order = 1)]
        private Dictionary<string, object> m_properties;

        public DynamicProperties() : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        private DynamicProperties(Dictionary<string, object> properties)
        {
            m_properties = properties;
        }

        public object this[string name]
        {
            get
            {
                object value;
                return m_properties.TryGetValue(name, out value) ? value : null;
            }
            set { m_properties[name] = value; }
        }

        public bool Remove(string name) => m_properties.Remove(name);

        public static implicit operator Dictionary<string, object>(DynamicProperties properties) => properties?.m_properties;

        public static explicit operator DynamicProperties(Dictionary<string, object> properties) => properties == null ? null : new DynamicProperties(properties);

        /// <summary>The properties as "name=value" pairs, joined by the separator.</summary>
        public string ToString(string separator)
        {
            return ToString(new StringBuilder(), separator).ToString();
        }

        public StringBuilder ToString(StringBuilder stringBuilder, string separator)
        {
            return ToString(stringBuilder, name => true, separator);
        }

        /// <summary>Appends the "name=value" pairs of the names that the filter takes, joined by the separator.</summary>
        public StringBuilder ToString(StringBuilder stringBuilder, Func<string, bool> filter, string separator)
        {
            string before = string.Empty;
            foreach (var pair in m_properties.Where(pair => filter(pair.Key)))
            {
                stringBuilder.Append(before).Append(pair.Key).Append('=').Append(Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                before = separator;
            }

            return stringBuilder;
        }

        public override string ToString() => ToString(", ");

        internal bool TryGet<T>(string name, out T value, bool convert)
        {
            object stored;
            if (m_properties.TryGetValue(name, out stored))
            {
                if (stored is T)
                {
                    value = (T)stored;
                    return true;
                }

                if (convert && stored is IConvertible)
                {
                    try
                    {
                        value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception exception) when (exception is InvalidCastException || exception is FormatException || exception is OverflowException)
                    {
                    }
                }
            }

            value = default(T);
            return false;
        }
    }

    /// <summary>Typed reads of <see cref="DynamicProperties"/>, which also answer for a bag that is null.</summary>
    public static class DynamicPropertiesExtensions
    {
        /// <summary>The value under the name as a T (converted to it when <paramref name="convert"/>), else the default.</summary>
        public static T GetValueOrDefault<T>(this DynamicProperties properties, string name, T defaultValue, bool convert)
        {
            T value;
            return properties != null && properties.TryGet(name, out value, convert) ? value : defaultValue;
        }

        public static bool TryGetValue<T>(this DynamicProperties properties, string name, out T value, bool convert)
        {
            if (properties == null)
            {
                value = default(T);
                return false;
            }

            return properties.TryGet(name, out value, convert);
        }
    }
}
