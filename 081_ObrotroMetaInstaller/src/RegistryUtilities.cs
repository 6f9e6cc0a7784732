/*
 * Static helpers that read, write, append to, delete and test values under HKEY_LOCAL_MACHINE,
 * each taking a subkey path relative to that hive plus a value name. Each method opens its own
 * RegistryKey and closes it in a finally block, so no handle outlives a call. The two writers,
 * SetRegValue and AppendToMultiString, first ask CheckRegKeyExists whether to create the key or
 * open it for writing, and they log and rethrow every exception. GetRegValue, DeleteRegValue and
 * the two existence checks log the failures they expect and return null or false, while
 * CheckRegValue rethrows everything; every method rethrows exception types it has no specific
 * catch for. InstallableComponent keeps its NeedsConfiguring and NeedsUpgrading flags as DWORD
 * values through CheckRegValue, SetRegValue and DeleteRegValue, wrapping each call in its own
 * catch.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Permissions;

namespace Obrotro.MetaInstaller
{
    public static class RegistryUtilities
    {
        /// <summary>
        /// Reads registry key value from given regKey "HKEY_LOCAL_MACHINE\\Software\\....""
        /// Note: should call it after EnsureElevated() so it has the permission to access keys under HKLM
        /// </summary>
        /// <param name="regKey">regkey path to query</param>
        /// <returns>an object that contains the value in the name value pair, if found Null otherwise</returns>
        public static object GetRegValue(string regKey, string keyName)
        {
            // Declared outside the try so the finally block can close the key on every path,
            // including after an exception.
            RegistryKey mainKey = null;
            object returnValue = null;

            try
            {
                // Without the writable flag the key opens read-only; a missing subkey yields null
                // rather than an exception, so returnValue stays null.
                mainKey = Registry.LocalMachine.OpenSubKey(regKey);
                if (null != mainKey)
                {
                    Log.TraceMsg("GetRegValue: Key Opened successfully. {0}", regKey);

                    // The result is the boxed registry data as stored (an int for a DWORD, a
                    // string for REG_SZ, a string array for a multi-string), so callers must cast
                    // it to the type they expect.
                    returnValue = mainKey.GetValue(keyName);
                    if (null == returnValue)
                    {
                        Log.TraceMsg("GetRegValue: GetValue() failed {0} {1}", regKey, keyName);
                    }
                    else
                    {
                        Log.TraceMsg("GetRegValue: Key Name queried successfully {0} {1}", regKey, keyName);
                    }
                }
            }
            catch (ArgumentNullException e)
            {
                // Known failures are logged and swallowed, so the caller gets null, the same
                // result as a missing key or value, and cannot tell the cases apart.
                Log.TraceErr("GetRegValue failed {0}:  null reference. {1}", regKey, e.Message);
            }
            catch (ArgumentException e)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : name is longer than the maximum length allowed (255 characters). {2}", regKey, keyName, e.Message);
            }
            catch (SecurityException e)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The user does not have the permissions required to read from the registry key. {2}", regKey, keyName, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", regKey, keyName, e.Message);
            }
            catch (IOException e)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The RegistryKey that contains the specified value has been marked for deletion. {2}", regKey, keyName, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The user does not have the necessary registry rights. {2}", regKey, keyName, e.Message);
            }
            catch (Exception e)
            {
                // Any other exception type is logged and then rethrown with its original stack
                // trace by the bare throw.
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : Unknown Exception {2}", regKey, keyName, e.Message);
                throw;
            }
            finally
            {
                if (null != mainKey)
                {
                    mainKey.Close();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// SetRegValue sets a value using the supplied data to a key in registry
        /// </summary>
        /// <param name="mainKey">the main registry path , only support registry keys under HKLM</param>
        /// <param name="keyName">The name of the value to be sorted</param>
        /// <param name="value">The value / data to be stored</param>
        /// <param name="regValueKind">The registry data type to use when storing the data</param>
        public static void SetRegValue(string regKey, string keyName, object value, RegistryValueKind regValueKind)
        {
            RegistryKey mainKey = null;
            try
            {

                // The existence check chooses between creating and opening the key.
                // CheckRegKeyExists also returns true when reading the key raised a
                // SecurityException, so that case takes the open-for-writing branch.
                if (false == CheckRegKeyExists(regKey))
                {
                    // CreateSubKey creates any missing keys along the path and returns the last
                    // one open for writing; ReadWriteSubTree lets subkeys opened through it be
                    // written without further permission checks.
                    mainKey = Registry.LocalMachine.CreateSubKey(regKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    // Opened with write access. If the key disappears between the check and this
                    // call, the result is null and the test below skips the write without raising
                    // an error.
                    mainKey = Registry.LocalMachine.OpenSubKey(regKey, true);
                }

                if (null != mainKey)
                {
                    // The kind fixes the stored type. InstallableComponent passes 1 with DWord,
                    // which is stored as a 32-bit integer; a value that cannot convert to the
                    // given kind raises ArgumentException, which is handled below.
                    mainKey.SetValue(keyName, value, regValueKind);
                    Log.TraceMsg("SetRegValue: Registry value {0} set successfully {1} {2}", value, regKey, keyName);
                }
            }
            catch (ArgumentNullException e)
            {
                // Unlike GetRegValue, every handler here rethrows, so a failed write always
                // reaches the caller; the log entry only adds the path, value name and data.
                Log.TraceErr("SetRegValue failed {0}:  null reference. {1}", regKey, e.Message);
                throw;
            }
            catch (ArgumentException e)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: name is longer than the maximum length allowed (255 characters) OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (SecurityException e)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The user does not have the permissions required to wtite to the registry key. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (ObjectDisposedException e)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (UnauthorizedAccessException e)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey is read-only, and cannot be written to. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (IOException e)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value has been marked for deletion OR The RegistryKey object represents a root-level node, and the operating system is Windows 2000, Windows XP, or Windows Server 2003. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: Unknown Exception {3}", regKey, keyName, value, e.Message);
                throw;
            }
            finally
            {
                if (null != mainKey)
                {
                    mainKey.Close();
                }
            }
        }



        /// <summary>
        /// Appends value to existing multistring regkey
        /// </summary>
        /// <param name="regKey">the main registry path , only support registry keys under HKLM </param>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        public static void AppendToMultiString(string regKey, string keyName, string[] value)
        {
            RegistryKey mainKey = null;
            try
            {
                // Same create-or-open choice as SetRegValue, including the SecurityException case
                // that counts as an existing key.
                if (false == CheckRegKeyExists(regKey))
                {
                    mainKey = Registry.LocalMachine.CreateSubKey(regKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    mainKey = Registry.LocalMachine.OpenSubKey(regKey, true);
                }

                // A null value array, or a key that could not be opened, leaves the registry
                // untouched and raises nothing.
                if ((null != mainKey) && (null != value))
                {
                    // The existing data is cast to a string array. If the value exists with
                    // another type, such as a DWORD, the cast throws InvalidCastException, which
                    // reaches the general handler and is rethrown after logging.
                    String[] currentVal = (String[])mainKey.GetValue(keyName);
                    if (null == currentVal)
                    {
                        // With no existing value, the new array is written as it stands and
                        // becomes the whole multi-string.
                        mainKey.SetValue(keyName, value,
                            RegistryValueKind.MultiString);
                    }
                    else
                    {
                        // Existing entries come first, then the new ones, with no duplicate
                        // removal: current {"a","b"} plus value {"b","c"} is written back as
                        // {"a","b","b","c"}.
                        List<string> listStr = new List<string>();
                        foreach (string str in currentVal)
                        {
                            listStr.Add(str);
                        }
                        foreach (string str in value)
                        {
                            listStr.Add(str);
                        }
                        mainKey.SetValue(keyName, listStr.ToArray(),
                            RegistryValueKind.MultiString);
                    }

                    Log.TraceMsg("AppendToMultiString: Registry value {0} set successfully {1} {2}", value, regKey, keyName);
                }
            }
            catch (ArgumentNullException e)
            {
                // As in SetRegValue, each handler logs with the path and value name and then
                // rethrows, so the caller learns about every failed append.
                Log.TraceErr("AppendToMultiString failed {0}:  null reference. {1}", regKey, e.Message);
                throw;
            }
            catch (ArgumentException e)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: name is longer than the maximum length allowed (255 characters) OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (SecurityException e)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The user does not have the permissions required to wtite to the registry key. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (ObjectDisposedException e)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (UnauthorizedAccessException e)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The RegistryKey is read-only, and cannot be written to. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (IOException e)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value has been marked for deletion OR The RegistryKey object represents a root-level node, and the operating system is Windows 2000, Windows XP, or Windows Server 2003. {3}", regKey, keyName, value, e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: Unknown Exception {3}", regKey, keyName, value, e.Message);
                throw;
            }
            finally
            {
                if (null != mainKey)
                {
                    mainKey.Close();
                }
            }
        }





        /// <summary>
        /// Delete registry key name value from the given regKey "HKEY_LOCAL_MACHINE\\Software\\...."
        /// Note: should call it after EnsureElevated() so it has the permission to write under HKLM
        /// </summary>
        /// <param name="regkey">regkey where delete occurs</param>
        /// <returns>True if successfully deleted the RegKey otherwise false. Exceptions are logged</returns>
        public static bool DeleteRegValue(string regKey, string keyName)
        {
            RegistryKey mainKey = null;
            bool returnValue = false;

            try
            {
                // Opened with write access; a missing key yields null, so the method returns false
                // without logging anything.
                mainKey = Registry.LocalMachine.OpenSubKey(regKey, true);
                if (null != mainKey)
                {
                    // Passing false means a missing value is not treated as an error. The method
                    // returns true whenever the key opens, even if the value was never there:
                    // clearing NeedsConfiguring when the flag was never set still returns true.
                    mainKey.DeleteValue(keyName, false);
                    Log.TraceMsg("DeleteRegValue: Deleted {0} keyName:{1} successfully.", regKey, keyName);
                    returnValue = true;
                }
            }
            catch (ArgumentNullException e)
            {
                // The listed failures are logged and return false. IOException has no handler of
                // its own here, so it reaches the general handler and is rethrown, unlike in
                // GetRegValue.
                Log.TraceErr("DeleteRegValue failed {0}:  null reference. {1}", regKey, e.Message);
            }
            catch (ArgumentException e)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: name is longer than the maximum length allowed (255 characters) OR is a null value. {2}", regKey, keyName, e.Message);
            }
            catch (SecurityException e)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: The user does not have the permissions required to access the registry key in the specified mode. {2}", regKey, keyName, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", regKey, keyName, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: The RegistryKey being manipulated is read-only. {2}", regKey, keyName, e.Message);
            }
            catch (Exception e)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: Unknown Exception {2}", regKey, keyName, e.Message);
                throw;
            }
            finally
            {
                if (null != mainKey)
                {
                    mainKey.Close();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Compares the stored data of regValue with the expected value; only DWORD-style Int32
        /// data and string data can ever match.
        /// </summary>
        public static bool CheckRegValue(string regKey, string regValue, object value)
        {
            RegistryKey mainKey = null;

            try
            {
                mainKey = Registry.LocalMachine.OpenSubKey(regKey);
                if (mainKey != null)
                {
                    // Key Opened successfully
                    object returnValue = mainKey.GetValue(regValue, null);
                    // A missing value counts as not matching rather than as an error.
                    if (returnValue == null)
                    {
                        // Value Doesn't exist
                        return false;
                    }

                    // Check for type of value
                    Type type = returnValue.GetType();
                    // DWORD data comes back as a boxed Int32, and the expected value is unboxed as
                    // Int32 too, so an expected value of any other type (a long, a string) throws
                    // InvalidCastException. With stored 1 and expected 1 the result is true; with
                    // stored 0 it is false.
                    if (type == typeof(Int32))
                    {
                        return (Int32)returnValue == (Int32)value;
                    }
                    else if (type == typeof(string))
                    {
                        // String data is compared ordinally and without regard to case, so stored
                        // "Yes" matches expected "yes". A null expected value compares as not
                        // equal; an expected value that is not a string throws
                        // InvalidCastException.
                        return ((string)returnValue).Equals((string)value, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (InvalidCastException e)
            {
                // Both handlers rethrow, so a permission error or a bad cast reaches the caller;
                // InstallableComponent's NeedsConfiguring and NeedsUpgrading getters catch it and
                // report false.
                Log.TraceErr("CheckRegValue: Type casting error reading registry value.\n{0}", e.ToString());
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr("CheckRegValue: Error checking reg key, couldn't read registry key.\n{0}", e.ToString());
                throw;
            }
            finally
            {
                if (mainKey != null)
                {
                    mainKey.Close();
                }
            }

            // Reached when the key is missing or the stored type is neither Int32 nor string (for
            // example QWORD, binary or multi-string data), all of which count as not matching.
            return false;
        }

        /// <summary>
        /// Returns false if RegKey is not found, true otherwise
        /// </summary>
        /// <param name="mainKey">the main registry path , only support registry keys under HKLM </param>
        /// <returns></returns>
        public static bool CheckRegKeyExists(string regKey)
        {
            RegistryKey mainKey = null;

            bool found = false;

            try
            {
                // Default value for OpenSubKey is ReadOnly permissions
                mainKey = Registry.LocalMachine.OpenSubKey(regKey);

                // A non-null key means it exists and could be opened for reading.
                if (null != mainKey)
                {
                    Log.TraceMsg("CheckRegKeyExists: RegKey {0}: Opened Registry Key successfully.", regKey);
                    found = true;
                }
            }
            catch (SecurityException e)
            {
                // A SecurityException is counted as found, on the reasoning that the key exists
                // but cannot be read. The writers rely on this result to open the key instead of
                // trying to create it.
                found = true;
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: The user does not have the permissions required to access the registry key in the specified mode. {1}", regKey, e.Message);
            }
            catch (ArgumentNullException e)
            {
                // Argument problems, such as a null or too-long path, are logged and reported as a
                // missing key.
                Log.TraceErr("CheckRegKeyExists: Null reference. {0}", e.Message);
            }
            catch (ArgumentException e)
            {
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: Name is longer than the maximum length allowed (255 characters). {1}", regKey, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: The RegistryKey is closed (closed keys cannot be accessed). {1}", regKey, e.Message);
            }
            catch (Exception e)
            {
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: Unknown Exception. Error opening reg key. {1}", regKey, e.ToString());
                // Other exception types are logged with their full text and rethrown.
                throw;
            }
            finally
            {
                if (null != mainKey)
                {
                    mainKey.Close();
                }
            }

            return found;
        }

        /// <summary>
        /// Checks if a reg key and value both exist
        /// </summary>
        /// <param name="mainKey"></param>
        /// <param name="regValue"></param>
        /// <returns></returns>
        public static bool CheckRegKeyRegValueExists(string regKey, string regValue)
        {
            RegistryKey mainKey = null;

            bool found = false;

            try
            {
                // Default value for OpenSubKey is ReadOnly permissions
                mainKey = Registry.LocalMachine.OpenSubKey(regKey);

                // A missing key leaves found false, the same result as a missing value.
                if (null != mainKey)
                {
                    Log.TraceMsg("CheckRegKeyRegValueExists: RegKey {0}: Opened Registry Key successfully.", regKey);

                    // Any stored type counts as existing, and an empty string value is not null,
                    // so it counts too; only an absent value yields the default null.
                    if (mainKey.GetValue(regValue, null) == null)
                    {
                        Log.TraceMsg("CheckRegKeyRegValueExists: RegValue {0}: Does not exist.", regValue);
                    }
                    else
                    {
                        Log.TraceMsg("CheckRegKeyRegValueExists: RegValue {0}: Exists", regValue);
                        found = true;
                    }
                }
            }
            catch (SecurityException e)
            {
                // As in CheckRegKeyExists, a permission failure is reported as found, so the
                // caller cannot tell an unreadable key from one that holds the value.
                found = true;
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: The user does not have the permissions required to access the registry key in the specified mode. {2}", regKey, regValue, e.Message);
            }
            catch (ArgumentNullException e)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: Null reference. {0}", e.Message);
            }
            catch (ArgumentException e)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: Name is longer than the maximum length allowed (255 characters). {2}", regKey, regValue, e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: The RegistryKey is closed (closed keys cannot be accessed). {2}", regKey, regValue, e.Message);
            }
            catch (Exception e)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: Unknown Exception. Error opening reg key. {2}", regKey, regValue, e.ToString());
                // Unlisted exception types are logged with the key, value name and full exception
                // text, then rethrown.
                throw;
            }
            finally
            {
                if (null != mainKey)
                {
                    mainKey.Close();
                }
            }

            return found;
        }
    }
}
