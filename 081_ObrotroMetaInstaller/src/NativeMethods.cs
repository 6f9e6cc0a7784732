namespace Obrotro.MetaInstaller
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Windows Installer (msi.dll), kernel32 and user32 imports of the setup engine. Return codes are passed back raw.
    /// </summary>
    internal static class NativeMethods
    {
        internal const byte VER_NT_WORKSTATION = 1;
        internal const byte VER_DOMAIN_CONTROLLER = 2;
        internal const byte VER_NT_SERVER = 3;
        internal const int SwHide = 0;

        internal enum InstallUILevel
        {
            NoChange = 0,
            Default = 1,
            None = 2,
            Basic = 3,
            Reduced = 4,
            Full = 5
        }

        internal enum InstallLogMode
        {
            Verbose = 0x1000
        }

        internal enum InstallLogAttributes
        {
            FlushEachLine = 2
        }

        internal enum InstallType
        {
            Default = 0
        }

        internal enum InstallLevel
        {
            Default = 0
        }

        internal enum PackageInstallState
        {
            Unknown = -1,
            Absent = 2,
            Default = 5
        }

        internal enum SystemMetric
        {
            SERVERR2 = 89
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiOpenProduct(string szProduct, out IntPtr hProduct);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiOpenPackage(string szPackagePath, out IntPtr hProduct);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiOpenPackageEx(string szPackagePath, uint dwOptions, out IntPtr hProduct);

        [DllImport("msi.dll")]
        internal static extern uint MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll")]
        internal static extern int MsiSetInternalUI(uint dwUILevel, IntPtr phWnd);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiGetProductProperty(IntPtr hProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern int MsiQueryProductState(string szProduct);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiApplyPatch(string szPatchPackage, string szInstallPackage, int eInstallType, string szCommandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiApplyPatch(string szPatchPackage, int szInstallPackage, int eInstallType, string szCommandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiApplyMultiplePatches(string szPatchPackages, string szProductCode, string szPropertiesList);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiApplyMultiplePatches(string szPatchPackages, IntPtr szProductCode, string szPropertiesList);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiConfigureProduct(string szProduct, int iInstallLevel, int eInstallState);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiConfigureProductEx(string szProduct, int iInstallLevel, int eInstallState, string szCommandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiInstallProduct(string szPackagePath, string szCommandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        internal static extern uint MsiEnableLog(int dwLogMode, string szLogFile, int dwLogAttributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32.dll")]
        internal static extern int GetConsoleProcessList(uint[] processList, uint processCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(SystemMetric smIndex);
    }
}
