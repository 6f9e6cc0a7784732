/*
 * Static helpers for environment and identity queries, plus small stream, URL and error-printing
 * utilities. Several lookups are defensive: the file version falls back to "0.0", and the two
 * machine UID getters swallow every exception and return null, also rejecting the placeholder
 * GUIDs listed in InvalidGuids. Processor architecture comes from the native GetNativeSystemInfo
 * call and is cached in a static field once a known value is seen. WMI access goes through
 * GetWmiObjectProperties, which returns null instead of an empty array, so its caller checks for
 * null before indexing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obrotro.MSILogAnalyzer
{
    public static class CommonUtils
    {
        /// <summary>
        /// Checks whether the current process token belongs to the built-in Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Builds the path from the assembly's folder, its simple name and fileExtension, e.g. name
        /// "Tool" in folder C:\app gives C:\app\Tool.EXE, and reads that file's version resource; a
        /// missing folder, name, file or version all yield "0.0".
        /// </summary>
        public static string GetAssemblyFileVersion(Assembly assembly, string fileExtension = ".EXE")
        {
            string fileVersion = null;

            string appFolder = GetExePath(assembly);
            string assemblyName = GetAssemblyName(assembly);

            if (!string.IsNullOrEmpty(appFolder) && !string.IsNullOrEmpty(assemblyName))
            {
                string filePath = Path.Combine(appFolder, assemblyName + fileExtension);

                if (File.Exists(filePath))
                {
                    var fileInfo = new FileInfo(filePath);
                    try
                    {
                        System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                        if (versionInfo != null)
                        {
                            fileVersion = versionInfo.FileVersion;
                        }
                    }
                    // Known exception when iterating through C:\Windows\winsxs. 
                    // File for app launchers have no version info and is not needed by us so skip
                    catch (FileNotFoundException)
                    {
                        fileVersion = null;
                    }
                }
            }

            if (fileVersion == null)
            {
                fileVersion = "0.0";
            }

            return fileVersion;
        }

        // Account for single file exclusions
        public static string GetAssemblyName(Assembly assembly)
        {
            string assemblyName = null;
            if (assembly != null)
            {
                AssemblyName asmName = assembly.GetName();
                if (asmName != null)
                {
                    assemblyName = asmName.Name;
                }
            }
            // Returns empty rather than null for a null assembly or name, which
            // GetAssemblyFileVersion treats as missing.
            return assemblyName ?? string.Empty;
        }

        public static string GetExePath(Assembly assembly) //account for single file exclusions
        {
            return assembly != null ? Path.GetDirectoryName(assembly.Location) : string.Empty;
        }

        /// <summary>
        /// Copies in chunkSize pieces until Read returns 0; only dataRead bytes are written on each
        /// pass because the last read can fill just part of the buffer. Neither stream is flushed,
        /// closed or rewound here.
        /// </summary>
        public static void CopyStream(Stream inputStream, Stream outputStream, long chunkSize)
        {
            byte[] data = new byte[chunkSize];
            int dataRead = 0;
            long bytesTransferred = 0;

            while ((dataRead = inputStream.Read(data, 0, data.Length)) != 0)
            {
                outputStream.Write(data, 0, dataRead);
                bytesTransferred += dataRead;
            }
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URL whose path segments use letters, digits, dots and
        /// hyphens with optional ports, and returns the whole matched string; query strings,
        /// fragments, other characters or schemes throw ArgumentException, while null or empty
        /// input throws ArgumentNullException.
        /// </summary>
        public static string ParseUrlString(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                // We only deal with HTTPS URL at the moment.
                var re = new Regex(@"^https:/((/[A-Za-z0-9.-]*)(:[0-9]*)?)+/?$");
                MatchCollection matches = re.Matches(url);

                if (matches.Count == 1)
                {
                    Match match = matches[0];
                    if (match.Success && match.Captures.Count == 1)
                    {
                        return match.Captures[0].Value;
                    }
                }
            }

            throw new ArgumentException(string.Format("Bad Argument", "string", url));
        }

        /// <summary>
        /// Prints the message and at most one level of inner exception message; deeper inner
        /// exceptions and stack traces are not shown.
        /// </summary>
        public static void PrintException(Exception exc, string operationWhenExceptionOccured)
        {
            Console.WriteLine("Exception while " + operationWhenExceptionOccured + ": " + exc.Message);
            if (exc.InnerException != null)
            {
                Console.WriteLine("Inner Exception: " + exc.InnerException.Message);
            }
        }

        // This list is not complete or particularly authoritative.
        // The values come from searching the web.
        // Note, the Microsoft Sofware Protection Platform says common values are 2,5,9,12
        // Use of Enum is awkward because Environment.Is64BitOperatingSytem is a bool while arch is a Ushort.
        internal enum ProcessorArchitecture : int
        {
            x86 = 0,
            IA64 = 6,
            x64 = 9,
            /// <summary>
            /// 65535 also serves as the empty marker for the cached value in
            /// GetProcessorArchitecture.
            /// </summary>
            Unknown = ushort.MaxValue
        }

        // Check Processor Architecture using Enum.
        // Possbile proccessor architectures are PROCESSOR_ARCHITECTURE_UNKNOWN(0xffff),PROCESSOR_ARCHITECTURE_INTEL(0),
        // PROCESSOR_ARCHITECTURE_IA64(6),and PROCESSOR_ARCHITECTURE_AMD64(9).
        // Check the link "http://msdn.microsoft.com/en-us/library/ms724340(VS.85).aspx" for more details
        public static bool IsX64()
        {
            // Only AMD64 (9) returns true; IA64 and x86 both return false.
            switch ((ProcessorArchitecture)GetProcessorArchitecture())
            {
                case ProcessorArchitecture.x64:
                    return true;
                default:
                    return false;
            }
        }
        internal static ProcessorArchitecture GetProcessorArchitecture()
        {
            // If the native call itself reports 65535, nothing is effectively cached and each call
            // repeats the query.
            if (_architecture != ProcessorArchitecture.Unknown)
            {
                // This value can only be changed by us in this method, so we can cache it.
                return _architecture;
            }

            var sysInfo = new NativeMethods.SYSTEM_INFO();
            // GetNativeSystemInfo reports the machine's real architecture even to a 32-bit process
            // running under WOW64.
            NativeMethods.GetNativeSystemInfo(ref sysInfo);
            _architecture = (ProcessorArchitecture)sysInfo.wProcessorArchitecture;
            return _architecture;
        }
        private static ProcessorArchitecture _architecture = ProcessorArchitecture.Unknown;

        public static string GetOSVersion()
        {
            return Environment.OSVersion.ToString();
        }

        private static readonly string[] InvalidGuids =
        {
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"
        };

        /// <summary>
        /// Takes the UUID of the first returned Win32_ComputerSystemProduct row; the InvalidGuids
        /// comparison is exact and case-sensitive, and an empty result or any exception gives null.
        /// </summary>
        public static string GetComputerSystemUid()
        {
            try
            {
                var props = GetWmiObjectProperties<String>("localhost", "uuid", "SELECT UUID FROM Win32_ComputerSystemProduct");
                if (props != null && InvalidGuids.All(s => s != props[0]))
                {
                    return props[0];
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string GetCryptoMachineUid()
        {
            try
            {
                // A missing key gives a null readKey, which the null-conditional turns into a null
                // value and a null result; a value that isn't a string is also treated as absent
                // by the as cast.
                using (RegistryKey readKey = Registry.LocalMachine.OpenSubKey(@"software\microsoft\Cryptography"))
                {
                    string machineGuid = readKey?.GetValue("MachineGuid") as string;
                    if (machineGuid != null && InvalidGuids.All(s => s != machineGuid))
                    {
                        return machineGuid;
                    }
                    return null;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Connects to the root\CIMV2 namespace of host with default connection options, runs the
        /// WQL query and casts the named property of each returned object to T; connection and
        /// query errors propagate to the caller.
        /// </summary>
        private static T[] GetWmiObjectProperties<T>(string host, string name, string query)
        {
            ManagementScope scope;
            scope = new ManagementScope(string.Format(@"\\{0}\root\CIMV2", host), null);
            scope.Connect();

            ObjectQuery q;
            q = new ObjectQuery(query);

            ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q);

            List<T> values = new List<T>();
            foreach (ManagementObject o in s.Get())
            {
                values.Add((T)o[name]);
            }

            if (!values.Any())
            {
                // No UID available
                return null;
            }

            return values.ToArray();
        }
    }
}
