//-----------------------------------------------------------------------
// <summary>
//   Abstract base class for classes which want to implement a specific
//   set of registry settings in terms of get/set bool/int/string/binary.
// </summary>
//-----------------------------------------------------------------------

namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using System.Collections.Generic;
    using Obrotro.Fma.Sdk.Utilities;
    using Microsoft.Win32;

    /// <summary>
    /// Abstract base class for classes which want to implement a specific set of registry settings.
    /// Uses the IRegistryAccess interface to read from either a private hive or fall back to the 
    /// machine registry if no hive is present.
    /// </summary>
    public class RegistrySettings : IRegistrySettings
    {
        /// <summary>
        /// The registry access instance used to interact with policy, user or machine registry
        /// </summary>
        private readonly IRegistryAccess registry;

        /// <summary>
        /// Gets the registry instance which secificies where in the registry
        /// these setting are to be read from.
        /// </summary>        
        protected IRegistryAccess Registry
        {
            get
            {
                return this.registry;
            }
        }

        /// <summary>
        /// Initializes a new instance of the RegistrySettings class.
        /// </summary>
        /// <param name="registryRoot">The name of the key below where all settings for this class are stored.</param>
        /// <param name="policyRegistryRoot">
        /// The name of the key below where group policy-specified settings for this class are stored.  Specify null if group policy is not supported.
        /// </param>
        /// <param name="writable">Set to true if the settings are allowed to be written.</param>
        protected RegistrySettings(string registryRoot, string policyRegistryRoot, bool writable)
        {
            // Always backed by the LocalMachine hive in this constructor.
            this.registry = new RegistryAccess(RegistryHive.LocalMachine);
            this.registry.Initialize(registryRoot, policyRegistryRoot, writable);
        }

        /// <summary>
        /// Initializes a new instance of the RegistrySettings class using a specified
        /// hive but which doesn't support group policy.
        /// </summary>
        /// <param name="registryRoot">The name of the key below where all settings for this class are stored.</param>
        /// <param name="writable">Set to true if the settings are allowed to be written.</param>
        protected RegistrySettings(string registryRoot, bool writable)
            : this(registryRoot, null, writable)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RegistrySettings class using an existing IRegistryAccess.
        /// </summary>
        /// <param name="importedRegistry">An already initialized IRegistryAccess object (for example a subtree of another RegistrySettings object's Registry property).</param>
        protected RegistrySettings(IRegistryAccess importedRegistry)
        {
            // Stored as given without a null check; a null here fails only on first use.
            this.registry = importedRegistry;
        }

        /// <summary>
        /// Gets an integer setting from the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name to read.</param>
        /// <param name="defaultValue">The default value to return if the setting cannot be obtained.</param>
        /// <param name="minValue">An optional minimum on the returned value.</param>
        /// <param name="maxValue">An optional maximum on the returned value.</param>
        /// <returns>The integer value, or the default value if the setting could not be read.</returns>
        public int GetInt(string name, int defaultValue, int? minValue, int? maxValue)
        {
            int value = this.GetValue<int>("GetInt", name, defaultValue);
            // The minimum is applied before the maximum, so if minValue exceeds maxValue the
            // result is maxValue; e.g. value 3, min 10, max 5 returns 5.
            if ((minValue.HasValue) && (value < minValue))
            {
                value = minValue.Value;
            }

            // Clipping uses the value read or the default alike; e.g. default 0 with min 1 returns
            // 1.
            if ((maxValue.HasValue) && (value > maxValue))
            {
                value = maxValue.Value;
            }

            return value;
        }

        /// <summary>
        /// Gets a long setting from the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name to read.</param>
        /// <param name="defaultValue">The default value to return if the setting cannot be obtained.</param>
        /// <param name="minValue">An optional minimum on the returned value.</param>
        /// <param name="maxValue">An optional maximum on the returned value.</param>
        /// <returns>The long value, or the default value if the setting could not be read.</returns>
        public long GetLong(string name, long defaultValue, long? minValue, long? maxValue)
        {
            // Same order as GetInt: the minimum first, then the maximum wins if the bounds are
            // crossed.
            long value = this.GetValue<long>("GetLong", name, defaultValue);
            if ((minValue.HasValue) && (value < minValue))
            {
                value = minValue.Value;
            }

            if ((maxValue.HasValue) && (value > maxValue))
            {
                value = maxValue.Value;
            }

            return value;
        }

        /// <summary>
        /// Gets a boolean setting from the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name to read.</param>
        /// <param name="defaultValue">The default value to return if the setting cannot be obtained.</param>
        /// <returns>The bool value, or the default value if the setting could not be read.</returns>
        public bool GetBool(string name, bool defaultValue)
        {
            int def = defaultValue ? 1 : 0;

            // Read the DWORD from the registry, even though our internal representation is
            // a bool, for compatibility with Win 32 native code which expects DWORDs.
            return this.GetValue<int>("GetBool", name, def) != 0;
        }

        /// <summary>
        /// Gets a string setting from the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name to read.</param>
        /// <param name="defaultValue">The default value to return if the setting cannot be obtained.</param>
        /// <returns>The string value, or the default value if the setting could not be read.</returns>
        public string GetString(string name, string defaultValue)
        {
            return this.GetValue<string>("GetString", name, defaultValue);
        }

        /// <summary>
        /// Gets a binary setting from the registry, returning the equivalent byte array.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name to read.</param>
        /// <param name="defaultValue">The default value to return if the setting cannot be obtained.</param>
        /// <returns>The bytes of the value, or the default value if the setting could not be read.</returns>
        public byte[] GetBinary(string name, byte[] defaultValue)
        {
            return this.GetValue<byte[]>("GetBinary", name, defaultValue);
        }

        /// <summary>
        /// The generic function to read a value of a given type.
        /// </summary>
        /// <typeparam name="T">The value type expected.</typeparam>
        /// <param name="caller">The name of the calling function.</param>
        /// <param name="name">The value key name to be read, or caller data to appear in trace.</param>
        /// <param name="defaultValue">The default value to return if the setting cannot be obtained.</param>
        /// <returns>The value, or the default value if the setting could not be read.</returns>
        private T GetValue<T>(string caller, string name, T defaultValue)
        {
            try
            {
                // read type T as object
                // convert object type to T
                object value = registry.ReadValue(name, RegistryAccessCacheSetting.Automatic, defaultValue);
                // The cast is unboxing, so a value stored as a different kind (e.g. a QWORD read
                // as int) throws and the default is returned.
                return (T)value;
            }
            catch (Exception ex)
            {
                Log.TraceMsg("RegistrySettings.{0}({1}) failed: {2}", caller, name, ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// Sets an integer setting in the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name.</param>
        /// <param name="value">The value for the setting.</param>
        public void SetInt(string name, object value)
        {
            this.SetValue("SetInt", name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Sets an long setting in the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name.</param>
        /// <param name="value">The value for the setting.</param>
        public void SetLong(string name, object value)
        {
            this.SetValue("SetLong", name, value, RegistryValueKind.QWord);
        }

        /// <summary>
        /// Sets a boolean setting in the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name.</param>
        /// <param name="value">The value for the setting.</param>
        public void SetBool(string name, object value)
        {
            // Write a DWORD rather than a native bool, for compatibility with
            // (obsolete) Win 32 code which expects DWORDs.
            int val = (bool)value ? 1 : 0;
            this.SetValue("SetBool", name, val, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Sets a string setting in the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name.</param>
        /// <param name="value">The value for the setting.</param>
        public void SetString(string name, object value)
        {
            this.SetValue("SetString", name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Sets a byte array in the registry as a binary value.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The setting name.</param>
        /// <param name="value">The bytes of the value for the setting.</param>
        public void SetBinary(string name, byte[] value)
        {
            this.SetValue("SetBinary", name, value, RegistryValueKind.Binary);
        }

        /// <summary>
        /// The generic function to write a value.
        /// </summary>
        /// <param name="caller">The name of the calling function.</param>
        /// <param name="name">The value key this value is to be written to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="kind">The kind of value to be written.</param>
        private void SetValue(string caller, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // Unlike reads, write failures are logged and then rethrown to the caller.
                this.registry.WriteValue(name, value, kind);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("RegistrySettings.{0}({1},{2}) failed: {3}", caller, name, value, ex);
                throw;
            }
        }

        /// <summary> 
        /// Gets the names of all keys.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                return this.registry.GetKeys();
            }
        }

        /// <summary>
        /// Creates a key in the registry.
        /// See <see cref="IRegistrySettings"/> for full details.
        /// </summary>
        /// <param name="name">The subkey name.</param>
        public void CreateKey(string name)
        {
            try
            {
                // Failures are logged and rethrown, as for writes.
                this.registry.CreateKey(name);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("RegistrySettings.CreateKey({0}) failed: {1}", name, ex);
                throw;
            }
        }
    }
}
