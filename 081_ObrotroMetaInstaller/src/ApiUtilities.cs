using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Obrotro.MetaInstaller
{
    public static class ApiUtilities
    {
        /// <summary>
        /// Whether a screen reader is running (the wizard's pages move the focus for it).
        /// </summary>
        public static bool ScreenReaderIsActive => Obrotro.Console.CommonControls.ScreenReader.Enabled;

        /// <summary>
        /// Gets the username of the logged in user for a given session id.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="prependDomain">if set to <c>true</c> [prepend domain].</param>
        /// <returns></returns>
        public static string GetUserNameBySessionId(int sessionId, bool prependDomain = true)
        {
            // If it is SYSTEM username is "" hence we will have to use "SYSTEM" as username and domain
            string username = "SYSTEM";
            if (sessionId == 0)
            {
                return username;
            }

            // Get the ptr for the username
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int returned;
                if (UnsafeNativeMethods.WTSQuerySessionInformation(IntPtr.Zero,
                                                            sessionId,
                                                            UnsafeNativeMethods.WtsInfoClass.WTSUserName,
                                                            out buffer,
                                                            out returned)
                    && returned > 1)
                {
                    username = Marshal.PtrToStringAnsi(buffer);
                    UnsafeNativeMethods.WTSFreeMemory(buffer);
                    // Cleared after freeing so the finally block does not free the same buffer
                    // again.
                    buffer = IntPtr.Zero;

                    // Ignore the return as we want to try other session also "NOTSUPPORTEDFIELD"
                    if (prependDomain && UnsafeNativeMethods.WTSQuerySessionInformation(IntPtr.Zero, sessionId,
                                                                         UnsafeNativeMethods.WtsInfoClass.WTSDomainName,
                                                                         out buffer, out returned)
                        && returned > 1)
                    {
                        username = Marshal.PtrToStringAnsi(buffer) + "\\" + username;
                        UnsafeNativeMethods.WTSFreeMemory(buffer);
                        buffer = IntPtr.Zero;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceException(e);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    UnsafeNativeMethods.WTSFreeMemory(buffer);
                }
            }
            return username;
        }

        private const int RmRebootReasonNone = 0;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_BAD_ARGUMENTS = 160;

        /// <summary>
        /// Finds the locking processes.
        /// </summary>
        /// <param name="modules">List of full absolute paths of all modules</param>
        /// <returns></returns>
        [SecurityCritical]
        [SecurityPermission(SecurityAction.LinkDemand)]
        internal static IList<LockingProcessInfo> FindLockingProcesses(IList<string> modules)
        {
            List<LockingProcessInfo> processesInfo = new List<LockingProcessInfo>();

            if (modules == null || !modules.Any())
            {
                return processesInfo;
            }

            Log.TraceMsg("FindLockingProcesses: Detecting whether any processes are locking one or more of the following modules:");

            Log.TraceMsg("\"{0}\"", string.Join("\", \"", modules.ToArray()));

            // Restart Manager registration can fail on missing paths, so only files that exist are
            // passed in.
            var validModules = modules.Where(x => File.Exists(x)).ToList();

            if (!validModules.Any())
            {
                Log.TraceMsg("FindLockingProcesses: None of the modules in the given list is physically existing on this machine.");
                return processesInfo;
            }
            else if (validModules.Count != modules.Count)
            {
                Log.TraceMsg("FindLockingProcesses: Some modules do not physically exist on this machine.");
                Log.TraceMsg("FindLockingProcesses: Detecting locking processes for following valid modules: {0}", string.Join(", ", validModules.ToArray()));
            }

            uint handle;
            // A fresh GUID gives each call its own session key.
            string key = Guid.NewGuid().ToString();
            int result = UnsafeNativeMethods.RmStartSession(out handle, 0, key);
            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to start RM session due to system error: {0}", result));
            }

            try
            {
                string[] modulesArray = validModules.ToArray();
                result = UnsafeNativeMethods.RmRegisterResources(handle, (uint)modulesArray.Length, modulesArray, 0, null, 0, null);
                if (result != ERROR_SUCCESS)
                {
                    if (result == ERROR_BAD_ARGUMENTS)
                    {
                        throw new ArgumentException("Failed to register given module(s) due to some bad argument(s)!");
                    }

                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to register modules due to system error: {0}", result));
                }

                uint pnProcInfoNeeded = 0, pnProcInfo = 0, lpdwRebootReasons = RmRebootReasonNone;
                UnsafeNativeMethods.RmProcessInfo[] rgAffectedApps = null;
                bool complete = false;
                // The first call passes no buffer, to learn how many entries are needed.
                result = UnsafeNativeMethods.RmGetList(handle, out pnProcInfoNeeded,
                                                       ref pnProcInfo, rgAffectedApps, ref lpdwRebootReasons);

                // The possibility that the call returns ERROR_SUCCESS and the list of locking processes is empty is also very much plausible.
                // However, just to limit the scope we will assume that it should not be the case.
                do
                {
                    if (result == ERROR_MORE_DATA)
                    {
                        // Allocates the size reported as needed and retries; the loop repeats if
                        // more processes appear between calls.
                        rgAffectedApps = new UnsafeNativeMethods.RmProcessInfo[pnProcInfoNeeded];
                        pnProcInfo = pnProcInfoNeeded;
                        result = UnsafeNativeMethods.RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, rgAffectedApps, ref lpdwRebootReasons);
                    }
                    else if (result == ERROR_SUCCESS)
                    {
                        if (rgAffectedApps != null && rgAffectedApps.Length > 0)
                        {
                            for (int i = 0; i < rgAffectedApps.Length; i++)
                            {
                                try
                                {
                                    // A locking process can be service. However, there is no way to identify if a process is a service.
                                    // The employed technique is to ignore processes marked with RmService/RmCritical.
                                    // CAN RISK non detection of valid processes locking the module.
                                    if (rgAffectedApps[i].ApplicationType != UnsafeNativeMethods.RmAppType.RmService 
                                        && rgAffectedApps[i].ApplicationType != UnsafeNativeMethods.RmAppType.RmCritical)
                                    {

                                        // A process can exit after it is listed; the
                                        // ArgumentException handler below covers that case.
                                        Process p = Process.GetProcessById(rgAffectedApps[i].ProcessStartInfo.ProcessId);
                                        // A process with no main window title is shown as "[Access
                                        // Denied]".
                                        string username = GetUserNameBySessionId(p.SessionId, true);
                                        processesInfo.Add(new LockingProcessInfo
                                                          {
                                                              ProcessId = p.Id,
                                                              ProcessName = p.ProcessName,
                                                              WindowTitle = string.IsNullOrEmpty(p.MainWindowTitle) ? "[Access Denied]" : p.MainWindowTitle,
                                                              UserName = username
                                                          });
                                    }
                                }
                                // It is possible that the earlier obtained information is not updated before calling this function.
                                // Handling this exception is just a safety measure.
                                catch (ArgumentException e)
                                {
                                    Log.TraceErr("Failed to obtain information about Process Id: {0}). Ignoring this error because the process may have stopped running", rgAffectedApps[i].ProcessStartInfo.ProcessId);
                                    Log.TraceException(e);
                                }
                                catch (Exception e)
                                {
                                    Log.TraceException(e);
                                }
                            }
                        }
                        else
                        {
                            Log.TraceMsg("RmGetList() returned ERROR_SUCCESS. But, no process was found locking the given list of modules.");
                        }
                        complete = true;
                    }
                    else
                    {
                        if (result == ERROR_BAD_ARGUMENTS)
                        {
                            throw new ArgumentException("Bad Arguments passed to RmGetList()!");
                        }

                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "RmGetList() function failed with Error Code: {0}.", result));
                    }
                } while (!complete);
            }
            catch (EntryPointNotFoundException ex)
            {
                Log.TraceException(ex);
                // Only a missing Restart Manager entry point is rethrown; other errors are logged
                // and whatever was collected is returned.
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
            finally
            {
                // The session is always ended, including after errors.
                int endSessionResult = UnsafeNativeMethods.RmEndSession(handle);
                if (endSessionResult != ERROR_SUCCESS)
                {
                    Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "RmEndSession failed with error code {0}.", endSessionResult));
                }
            }


            return processesInfo;
        }

		/// <summary>
        /// Obtains the path of the Known folder (Win7 and later) by using the unique identifier
        /// for the requested folder.
        /// </summary>
        /// <param name="knownFolderId"></param>
        /// <returns>Absolute path of the requested folder.</returns>
        /// <exception cref="ArgumentException">If the given id is not valid.</exception>
        public static string GetKnownFolderPath(Guid knownFolderId)
        {
            IntPtr fnPtr = IntPtr.Zero;
            string pathOfTheKnownFolder = string.Empty;
            try
            {
                // A hresult is returned however we want the process to continue even if there are any errors.
                uint hresult = UnsafeNativeMethods.SHGetKnownFolderPath(knownFolderId, 0, IntPtr.Zero, out fnPtr);
                // Read straight away so no later call overwrites the error code.
                int lastWin32Error = Marshal.GetLastWin32Error();

                if (hresult == ERROR_SUCCESS)
                {
                    pathOfTheKnownFolder = Marshal.PtrToStringUni(fnPtr);
                }
                else
                {
                    if (hresult == UnsafeNativeMethods.E_INVALIDARG)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The requested Guid ({0}) is either invalid or the requested folder is not applicable on this machine.", knownFolderId));
                    }

                    throw new Win32Exception(lastWin32Error, string.Format(CultureInfo.InvariantCulture, "Failed to obtain path for folder id - {0}", knownFolderId));
                }
            }
            catch (Exception e)
            {
                Log.TraceException(e);
            }
            finally
            {
                if (fnPtr != IntPtr.Zero)
                {
                    // The shell allocates the returned string, so it must be freed with CoTaskMem
                    // even when the call fails.
                    Marshal.FreeCoTaskMem(fnPtr);
                }
            }

            // return string.Empty if something goes wrong.
            return pathOfTheKnownFolder;
        }

        /// <summary>
        /// Cached on first use; an empty result is fetched again on the next call.
        /// </summary>
        private static string _programFilesFolder;
        private static string _programFilesX86Folder;
        /// <summary>
        /// If the O.S is 64 bit and the given path is in Program Files folder, this function changes the path to be Program Files (x86).
        /// If the O.S is 32 bit, the given path is returned as it is.
        /// </summary>
        /// <param name="installationPath"></param>
        /// <returns></returns>
        public static string ConvertPathToProgramFilesX86(string installationPath)
        {
            if (!string.IsNullOrEmpty(installationPath) && InstallationEnvironment.IsX64())
            {
                if (string.IsNullOrEmpty(_programFilesFolder))
                {
                    _programFilesFolder = GetKnownFolderPath(UnsafeNativeMethods.ProgramFiles);
                }

                if (string.IsNullOrEmpty(_programFilesX86Folder))
                {
                    _programFilesX86Folder = GetKnownFolderPath(UnsafeNativeMethods.ProgramFilesX86);
                }

                // Case-insensitive prefix check; paths already under the x86 folder are skipped
                // because that folder's path starts with the Program Files path.
                if (installationPath.StartsWith(_programFilesFolder, true, CultureInfo.CurrentCulture)
                    && !installationPath.StartsWith(_programFilesX86Folder, true, CultureInfo.CurrentCulture))
                {
                    installationPath = installationPath.Replace(_programFilesFolder, _programFilesX86Folder);
                }
            }

            return installationPath;
        }
    }
}
