/*
 * Declares what is needed to open a named section object. OBJECT_ATTRIBUTES builds the counted
 * Unicode name in unmanaged memory, NtOpenSection takes it by reference and returns a handle and a
 * status, and NtClose releases the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider
{
    /// <summary>
    /// The native calls that open a named section in a session's object namespace.
    /// </summary>
    public static class ntdll
    {
        /// <summary>
        /// Only Success is named, and any other status arrives as an unnamed value, so callers
        /// compare against Success.
        /// </summary>
        public enum NTSTATUS : uint
        {
            Success = 0,
        }

        [Flags]
        public enum ACCESS_MASK : uint
        {
            GENERIC_READ = 0x80000000,
        }

        [Flags]
        public enum Attributes : uint
        {
            OBJ_OPENIF = 0x00000080,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;

            public OBJECT_ATTRIBUTES(string name, uint attributes)
            {
                // This is the marshalled size, not the managed one: 24 bytes in a 32-bit process
                // and 48 in a 64-bit one, where padding follows Length and Attributes.
                Length = Marshal.SizeOf(typeof(OBJECT_ATTRIBUTES));
                RootDirectory = IntPtr.Zero;
                // Lengths are in bytes, first without and then with the terminator: a 10-character
                // name gives Length 20 and MaximumLength 22. The ushort casts hold for names up to
                // 32766 characters.
                UNICODE_STRING objectName = new UNICODE_STRING { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2 + 2), Buffer = name };
                ObjectName = Marshal.AllocHGlobal(Marshal.SizeOf(objectName));
                Marshal.StructureToPtr(objectName, ObjectName, false);
                Attributes = attributes;
                SecurityDescriptor = IntPtr.Zero;
                SecurityQualityOfService = IntPtr.Zero;
            }

            public OBJECT_ATTRIBUTES(string name, Attributes attributes)
                : this(name, (uint)attributes)
            {
            }
        }

        [DllImport("ntdll.dll")]
        public static extern UInt32 NtOpenSection(out IntPtr sectionHandle, uint desiredAccess, ref OBJECT_ATTRIBUTES objectAttributes);

        /// <summary>
        /// Calls the same native function as the overload above, but with a typed access mask and
        /// status; both marshal to the same 32-bit values.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern NTSTATUS NtOpenSection(out IntPtr sectionHandle, ACCESS_MASK desiredAccess, ref OBJECT_ATTRIBUTES objectAttributes);

        [DllImport("ntdll.dll")]
        public static extern UInt32 NtClose(IntPtr handle);
    }
}
