namespace Obrotro.GroupPolicy.Accessors
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// Base of the typed policy views. Each property of a derived class carries a PolicySetting
    /// attribute and reads its value through FindSetting; the value comes from HKLM:
    /// - with a BasePath: BasePath\Path, or BasePath\&lt;session&gt;\Connection when Path is empty;
    /// - else the session's user policy Software\Policies\Obrotro\&lt;session&gt;\User\Path, then the
    ///   machine policy Software\Policies\Obrotro\Path.
    /// The registry value is the attribute's Value, else the property's name; an absent value gives
    /// the attribute's Default. A property without the attribute reads the value of its own name
    /// at the policy root. Paths are read as written (043's Config\_LoopIndex_ subkeys are
    /// enumerated by 043 itself). The session is ExplicitSession, or the number stored for
    /// ExplicitSessionKey under Software\Obrotro\Ica\Session\CtxSessions.
    /// </summary>
    public abstract class PolicySettingsBase
    {
        private const string PolicyRoot = @"Software\Policies\Obrotro";
        private const string SessionsKey = @"Software\Obrotro\Ica\Session";
        private const int PollMilliseconds = 2000;

        private static readonly ConcurrentDictionary<Type, Dictionary<string, PolicySettingAttribute>> Maps =
            new ConcurrentDictionary<Type, Dictionary<string, PolicySettingAttribute>>();

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private int? explicitSession;
        private string session;
        private PropertyChangedEventHandler propertyChanged;
        private Timer watch;

        /// <summary>Which policy-update stage a value belongs to.</summary>
        public enum Phase
        {
            Activation,
            Application,
            ConnectionInit,
            ImportExport,
            LoadTime,
            Logon,
            PerUser,
            PostRelationshipUpdate,
            PreRelationshipUpdate,
            Run,
            Session,
            SessionConfigurationAndPolicy,
            SessionConnection,
            Startup,
        }

        /// <summary>Where a property's value is stored and what it is when absent.</summary>
        [AttributeUsage(AttributeTargets.Property)]
        public sealed class PolicySettingAttribute : Attribute
        {
            public Phase Phase { get; set; }
            public string Path { get; set; }
            public string Value { get; set; }
            public object Default { get; set; }
            public string BasePath { get; set; }
        }

        /// <summary>The shared instance of a derived class that declares no Settings of its own.</summary>
        public static PolicySettingsBase Settings { get; protected set; }

        /// <summary>The session read; the current process's session unless set.</summary>
        public int ExplicitSession
        {
            get { return explicitSession ?? Process.GetCurrentProcess().SessionId; }
            set { explicitSession = value; }
        }

        /// <summary>The session read, by key (a value named by the key under ...\Ica\Session\CtxSessions).</summary>
        public Guid ExplicitSessionKey { get; set; }

        public LockSetting Locking { get; set; }

        public CacheSetting Caching { get; set; }

        /// <summary>Raised, by polling the registry, when a value changes after it was first seen.</summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                lock (values)
                {
                    propertyChanged += value;
                    if (watch == null)
                    {
                        watch = new Timer(state => Poll(), null, 0, PollMilliseconds);
                    }
                }
            }
            remove
            {
                lock (values)
                {
                    propertyChanged -= value;
                }
            }
        }

        /// <summary>Fixes the session to read; with Preload caching, reads every setting now.</summary>
        public void Init()
        {
            session = ExplicitSessionKey != Guid.Empty
                ? SessionOfKey(ExplicitSessionKey)
                : ExplicitSession.ToString(CultureInfo.InvariantCulture);
            lock (values)
            {
                values.Clear();
                if (Caching == CacheSetting.Preload)
                {
                    foreach (KeyValuePair<string, PolicySettingAttribute> setting in Map())
                    {
                        values[setting.Key] = ReadRaw(setting.Value, setting.Key);
                    }
                }
            }
        }

        /// <summary>Reads the setting of the named property (by default, the calling one).</summary>
        protected T FindSetting<T>([CallerMemberName] string propertyName = null)
        {
            PolicySettingAttribute setting;
            if (!Map().TryGetValue(propertyName, out setting))
            {
                setting = new PolicySettingAttribute();
            }

            object raw;
            if (Caching == CacheSetting.NoCache)
            {
                raw = ReadRaw(setting, propertyName);
            }
            else
            {
                lock (values)
                {
                    if (!values.TryGetValue(propertyName, out raw))
                    {
                        raw = ReadRaw(setting, propertyName);
                        values[propertyName] = raw;
                    }
                }
            }
            return (T)Coerce(raw ?? setting.Default, typeof(T));
        }

        private Dictionary<string, PolicySettingAttribute> Map()
        {
            return Maps.GetOrAdd(GetType(), type =>
            {
                var map = new Dictionary<string, PolicySettingAttribute>();
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var setting = (PolicySettingAttribute)Attribute.GetCustomAttribute(property, typeof(PolicySettingAttribute));
                    if (setting != null)
                    {
                        map[property.Name] = setting;
                    }
                }
                return map;
            });
        }

        private IEnumerable<string> KeysOf(PolicySettingAttribute setting)
        {
            string path = setting.Path ?? string.Empty;
            if (setting.BasePath != null)
            {
                if (path.Length > 0)
                {
                    yield return setting.BasePath + @"\" + path;
                }
                else if (session != null)
                {
                    yield return setting.BasePath + @"\" + session + @"\Connection";
                }
                yield break;
            }
            if (session != null)
            {
                yield return Join(PolicyRoot + @"\" + session + @"\User", path);
            }
            yield return Join(PolicyRoot, path);
        }

        private static string Join(string key, string path)
        {
            return path.Length == 0 ? key : key + @"\" + path;
        }

        private object ReadRaw(PolicySettingAttribute setting, string propertyName)
        {
            foreach (string key in KeysOf(setting))
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    object value = registryKey?.GetValue(setting.Value ?? propertyName);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        private static string SessionOfKey(Guid key)
        {
            using (RegistryKey sessions = Registry.LocalMachine.OpenSubKey(SessionsKey + @"\CtxSessions"))
            {
                foreach (string name in sessions?.GetValueNames() ?? new string[0])
                {
                    Guid named;
                    if (Guid.TryParse(name, out named) && named == key)
                    {
                        return Convert.ToString(sessions.GetValue(name), CultureInfo.InvariantCulture);
                    }
                }
            }
            return null;
        }

        private static object Coerce(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                string text = value as string;
                return text != null ? Enum.Parse(type, text, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (type.IsAssignableFrom(typeof(string[])))
            {
                return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private void Poll()
        {
            foreach (KeyValuePair<string, PolicySettingAttribute> setting in Map())
            {
                object now = ReadRaw(setting.Value, setting.Key);
                object before;
                bool changed;
                lock (values)
                {
                    changed = values.TryGetValue(setting.Key, out before) && !Same(before, now);
                    values[setting.Key] = now;
                }
                if (changed)
                {
                    propertyChanged?.Invoke(this, new PropertyChangedEventArgs(setting.Key));
                }
            }
        }

        private static bool Same(object a, object b)
        {
            string[] listA = a as string[], listB = b as string[];
            return listA != null && listB != null ? listA.SequenceEqual(listB) : Equals(a, b);
        }
    }
}
