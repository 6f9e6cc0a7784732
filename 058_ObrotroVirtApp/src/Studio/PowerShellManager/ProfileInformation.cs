/*
 * Holds a fixed-layout Unicode record for native interop, with a same-typed property over each
 * private field and value equality. Field order and types define the marshalled layout, so
 * reordering or retyping a field changes what native code reads. Equality and hashing both cover
 * all eight fields, which keeps them consistent with each other.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    using System.Runtime.InteropServices;
    using System;

    /// <summary>
    /// Sequential keeps the declaration order in memory, and Unicode makes every LPTStr field a
    /// wide-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProfileInformation
    {
        private int dwSize;
        private int dwFlags;
        [MarshalAs(UnmanagedType.LPTStr)]
        private string lpUserName;
        [MarshalAs(UnmanagedType.LPTStr)]
        private string lpProfilePath;
        [MarshalAs(UnmanagedType.LPTStr)]
        private string lpDefaultPath;
        [MarshalAs(UnmanagedType.LPTStr)]
        private string lpServerName;
        [MarshalAs(UnmanagedType.LPTStr)]
        private string lpPolicyPath;
        /// <summary>
        /// A native handle stored as IntPtr; equality compares its numeric value, not what it
        /// points to.
        /// </summary>
        private IntPtr hProfile;

        public static bool operator ==(ProfileInformation left, ProfileInformation right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ProfileInformation left, ProfileInformation right)
        {
            return !left.Equals(right);
        }

        public bool Equals(ProfileInformation other)
        {
            // string.Equals is ordinal and treats two nulls as equal, so records whose strings are
            // all null match when their ints and handle match.
            return this.dwSize == other.dwSize && this.dwFlags == other.dwFlags && string.Equals(lpUserName, other.lpUserName) && string.Equals(lpProfilePath, other.lpProfilePath) && string.Equals(lpDefaultPath, other.lpDefaultPath) && string.Equals(lpServerName, other.lpServerName) && string.Equals(lpPolicyPath, other.lpPolicyPath) && hProfile.Equals(other.hProfile);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Only a boxed ProfileInformation can match; an object of any other type returns
            // false.
            return obj is ProfileInformation && Equals((ProfileInformation)obj);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing. Each step multiplies by 397 and XORs in the next
            // field, and null strings add 0: dwSize 32 and dwFlags 1 give 32*397 = 12704, then
            // 12704 ^ 1 = 12705.
            unchecked
            {
                var hashCode = this.dwSize;
                hashCode = (hashCode*397) ^ this.dwFlags;
                hashCode = (hashCode*397) ^ (lpUserName != null ? lpUserName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (lpProfilePath != null ? lpProfilePath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (lpDefaultPath != null ? lpDefaultPath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (lpServerName != null ? lpServerName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (lpPolicyPath != null ? lpPolicyPath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ hProfile.GetHashCode();
                return hashCode;
            }
        }

        public int Size { get { return this.dwSize; } set { this.dwSize = value; } }

        /// <summary>
        /// Values reads and writes dwFlags.
        /// </summary>
        public int Values { get { return this.dwFlags; } set { this.dwFlags = value; } }

        public string UserName { get { return this.lpUserName; } set { this.lpUserName = value; } }

        public string ProfilePath { get { return this.lpProfilePath; } set { this.lpProfilePath = value; } }

        public string DefaultPath { get { return this.lpDefaultPath; } set { this.lpDefaultPath = value; } }

        public string ServerName { get { return this.lpServerName; } set { this.lpServerName = value; } }

        public string PolicyPath { get { return this.lpPolicyPath; } set { this.lpPolicyPath = value; } }

        public IntPtr Profile { get { return this.hProfile; } set { this.hProfile = value; } }
    }
}
