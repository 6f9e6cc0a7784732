using System;
using Microsoft.Win32;

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// Typed reads of one registry value; an absent value reads as false, 0 or null.
    /// </summary>
    public static class RegistryHelper
    {
        public static bool GetBooleanValue(RegistryKey key, string name)
        {
            return GetIntValue(key, name) != 0;
        }

        public static int GetIntValue(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            return (value == null) ? 0 : Convert.ToInt32(value);
        }

        public static string GetStringValue(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            return (value == null) ? null : value.ToString();
        }
    }
}
