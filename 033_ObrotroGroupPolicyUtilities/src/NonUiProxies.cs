/*
 * Resolves accounts and organizational units against the directory without any UI; the two picker
 * methods throw unless overridden. SID and name lookups call the Win32 account APIs twice: once
 * with default-sized buffers to learn the required sizes, then again after growing them. A failure
 * other than insufficient buffer is raised as an exception. Private helpers convert between SID
 * strings and their binary form and free the native buffer each time. OU lookup searches the
 * directory with an escaped name filter.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.GroupPolicy.Utilities
{
    public class NonUiProxies : IAdProxies
    {
        /// <summary>
        /// The Win32 error returned when a supplied buffer is too small; the lookups retry only on
        /// this code.
        /// </summary>
        private const int ErrorInsufficientBuffer = 122;

        public virtual IList<UserIdentity> ShowUserPicker(System.Windows.Window parent, bool allowMultiple)
        {
            throw new NotImplementedException();
        }

        public virtual string ShowOuPicker(System.Windows.Window parent)
        {
            throw new NotImplementedException();
        }

        public string LookupAccountName(string sid)
        {
            Log.Tracer.TraceEntry("NonUiProxies.cs-31 " + sid);

            // Null or empty input maps to an empty string without calling the native API.
            if (string.IsNullOrEmpty(sid))
            {
                return string.Empty;
            }

            var name = new StringBuilder();
            var group = new StringBuilder();
            var sidBytes = ConvertSidToBytes(sid);

            // The first call uses the builders' default capacities; on failure the API writes the
            // needed sizes back through these refs for the retry.
            var nameSize = name.Capacity;
            var groupSize = group.Capacity;

            if (NativeMethods.LookupAccountSid(null, sidBytes, name, ref nameSize, group, ref groupSize, out var _))
            {
                Log.Tracer.TraceExit($"NonUiProxies.cs-47 {group}\\{name}");
                return group + @"\" + name;
            }

            var lastError = Marshal.GetLastWin32Error();

            if (lastError != ErrorInsufficientBuffer)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                Log.Tracer.TraceError($"NonUiProxies.cs-55 {lastError}");
                return null;
            }

            name.EnsureCapacity(nameSize);
            group.EnsureCapacity(groupSize);

            if (NativeMethods.LookupAccountSid(null, sidBytes, name, ref nameSize, group, ref groupSize, out var _))
            {
                Log.Tracer.TraceExit($"NonUiProxies.cs-63 {group}\\{name}");
                return group + @"\" + name;
            }

            lastError = Marshal.GetLastWin32Error();
            Marshal.ThrowExceptionForHR(lastError);
            Log.Tracer.TraceError($"NonUiProxies.cs-69 {lastError}");
            return null;
        }

        public string LookupAccountSid(string name)
        {
            Log.Tracer.TraceEntry("NonUiProxies.cs-75 " + name);

            var key = name.Trim();
            if (key.IndexOfAny(new[] { '\\', '@' }) < 0 ||
                key.EndsWith("\\", StringComparison.Ordinal) ||
                key.StartsWith("@", StringComparison.Ordinal))
            {
                Log.Tracer.TraceExit("NonUiProxies.cs-82 " + key);
                return null;
            }

            // Starts with an empty SID buffer; when the call reports insufficient buffer, sidSize
            // holds the needed length and the array is reallocated to that size for the second
            // call.
            var sid = new byte[0];
            var group = new StringBuilder();

            var sidSize = sid.Length;
            var groupSize = group.Capacity;

            int lastError;

            // Looks up the trimmed key that the form check used.
            if (NativeMethods.LookupAccountName(null, key, sid, ref sidSize, group, ref groupSize, out _))
            {
                var sidString = ConvertSidToString(sid);

                Log.Tracer.TraceExit("NonUiProxies.cs-95 " + sidString);
                return sidString;
            }

            lastError = Marshal.GetLastWin32Error();
            if (lastError != ErrorInsufficientBuffer)
            {
                Log.Tracer.TraceError($"NonUiProxies.cs-102 {lastError}");
                Marshal.ThrowExceptionForHR(lastError);
                return null;
            }

            sid = new byte[sidSize];
            group.EnsureCapacity(groupSize);

            if (NativeMethods.LookupAccountName(null, key, sid, ref sidSize, group, ref groupSize, out _))
            {
                var sidString = ConvertSidToString(sid);

                Log.Tracer.TraceExit("NonUiProxies.cs-113 " + sidString);
                return sidString;
            }

            lastError = Marshal.GetLastWin32Error();
            Marshal.ThrowExceptionForHR(lastError);
            Log.Tracer.TraceError($"NonUiProxies.cs-119 {lastError}");
            return null;
        }

        public IList<string> LookupOrgUnit(string name)
        {
            Log.Tracer.TraceEntry("NonUiProxies.cs-125 " + name);

            DirectorySearcher searcher = null;
            try
            {
                // The backslash is escaped first so the backslashes added by the later
                // replacements are not escaped again; for example, Sales (East) becomes Sales
                // \28East\29.
                var escapedName = name.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
                // Commas and equals signs are also hex-escaped, and the filter limits matches to
                // objects whose category is organizational unit.
                searcher = new DirectorySearcher {Filter = "(&(Name=" + escapedName.Replace(",", "\\2c").Replace("=", "\\3d") + ")" + "(objectcategory=organizationalUnit))"};
                // Returns the directory path of each match, or an empty list when none match; the
                // searcher is disposed in the finally block even if FindAll throws.
                return searcher.FindAll()
                               .Cast<SearchResult>()
                               .Select(r => r.Path)
                               .ToList();
            }
            finally
            {
                searcher?.Dispose();
            }
        }

        #region Helpers

        private static byte[] ConvertSidToBytes(string sid)
        {
            Log.Tracer.TraceEntry("NonUiProxies.cs-144 " + sid);

            var sidBytes = new byte[0];
            var returnSid = IntPtr.Zero;

            try
            {
                int length;
                // Parses the string form into a native SID; a malformed string raises
                // Win32Exception with the native error code.
                if (!NativeMethods.ConvertStringSidToSid(sid, out returnSid))
                {
                    var lastError = Marshal.GetLastWin32Error();
                    Log.Tracer.TraceError($"NonUiProxies.cs-152 {lastError}");
                    throw new System.ComponentModel.Win32Exception(lastError);
                }

                // The SID's own length decides how many bytes are copied into the managed array.
                length = NativeMethods.GetLengthSid(returnSid);

                sidBytes = new byte[length];
                Marshal.Copy(returnSid, sidBytes, 0, length);
            }
            finally
            {
                if (returnSid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(returnSid);
                }
            }

            return sidBytes;
        }

        private static string ConvertSidToString(byte[] sid)
        {
            Log.Tracer.TraceEntry("NonUiProxies.cs-172");

            var returnSid = IntPtr.Zero;
            try
            {
                // On success the native string is copied into a managed string before the finally
                // block frees it.
                if (NativeMethods.ConvertSidToStringSid(sid, out returnSid))
                {
                    return Marshal.PtrToStringAuto(returnSid);
                }

                var lastError = Marshal.GetLastWin32Error();
                Log.Tracer.TraceError($"NonUiProxies.cs-181 {lastError}");
                Marshal.ThrowExceptionForHR(lastError);

                return Marshal.PtrToStringAuto(returnSid);
            }
            finally
            {
                if (returnSid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(returnSid);
                }
            }
        }

        #endregion
    }
}
