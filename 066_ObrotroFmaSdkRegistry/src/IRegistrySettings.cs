//-----------------------------------------------------------------------
// <summary>
//   Interface to specific application registry settings.
//   Classes which implement this class can have their registry
//   settings read specifically in terms of get/set bool/int/string/binary
//   without the application needing to know the registry structure.
// </summary>
//-----------------------------------------------------------------------

namespace Obrotro.Fma.Sdk.Registry
{
    using System.Collections.Generic;

    /// <summary>
    /// Interface to specific registry settings.  Non-static classes
    /// which implement this class can have their registry
    /// settings read specifically in terms of get/set bool/int/string/binary
    /// without the application needing to know the registry structure.
    /// </summary>
    public interface IRegistrySettings
    {
        /// <summary>
        /// Gets the names of all keys.
        /// </summary>
        IEnumerable<string> Keys { get; }

        /// <summary>
        /// Creates a subkey.
        /// </summary>
        /// <param name="name">The nested name of the subkey, e.g. "hello"
        /// or "hello\world".</param>
        void CreateKey(string name);

        /// <summary>
        /// Gets a setting which is represented in the registry as a binary value.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="defaultValue">The value to be returned if the registry value cannot be read.</param>
        /// <returns>The value.</returns>
        byte[] GetBinary(string name, byte[] defaultValue);

        /// <summary>
        /// Gets a setting which is represented in the registry as a DWORD or native registry bool.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="defaultValue">The value to be returned if the registry value
        /// cannot be read.</param>
        /// <returns>The value.</returns>
        bool GetBool(string name, bool defaultValue);

        /// <summary>
        /// Gets a setting which is represented in the registry as a DWORD or native registry int.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="defaultValue">The value to be returned if the registry value cannot be read.</param>
        /// <param name="minValue">If provided, the minimum allowable value, to which the setting will be clipped if it is
        /// outside this range.</param>        
        /// <param name="maxValue">If provided, the maximum allowable value, to which the setting will be clipped if it is
        /// outside this range.</param>        
        /// <returns>The value.</returns>
        int GetInt(string name, int defaultValue, int? minValue, int? maxValue);

        /// <summary>
        /// Gets a setting which is represented in the registry as a QWORD or native registry long.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="defaultValue">The value to be returned if the registry value cannot be read.</param>
        /// <param name="minValue">If provided, the minimum allowable value, to which the setting will be clipped if it is
        /// outside this range.</param>        
        /// <param name="maxValue">If provided, the maximum allowable value, to which the setting will be clipped if it is
        /// outside this range.</param>        
        /// <returns>The value.</returns>
        long GetLong(string name, long defaultValue, long? minValue, long? maxValue);

        /// <summary>
        /// Gets a setting which is represented in the registry as a native string.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="defaultValue">The value to be returned if the registry value.
        /// cannot be read.</param>
        /// <returns>The value.</returns>
        string GetString(string name, string defaultValue);

        /// <summary>
        /// Sets a setting which is represented in the registry as a binary value.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="value">The bytes of the value to be written to the registry.</param>
        void SetBinary(string name, byte[] value);

        /// <summary>
        /// Sets a setting which is represented in the registry as a bool or
        /// a DWORD.  Boolean values are not written as a native bool but instead
        /// are written as 0 or 1, as older Win 32 code was not able to make use of
        /// a native bool (treating it as <see cref="int"/>).
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="value">The value to be written to the registry.</param>
        void SetBool(string name, object value);

        /// <summary>
        /// Sets a setting which is represented in the registry as a Dword or
        /// 4-byte int.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="value">The value to be written to the registry.</param>
        void SetInt(string name, object value);

        /// <summary>
        /// Sets a setting which is represented in the registry as a QWord or
        /// 8-byte int.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="value">The value to be written to the registry.</param>
        void SetLong(string name, object value);

        /// <summary>
        /// Sets a setting which is represented in the registry as a native REG_SZ string.
        /// </summary>
        /// <param name="name">The full nested name of the registry setting.</param>
        /// <param name="value">The value to be written to the registry.</param>
        void SetString(string name, object value);
    }
}
