using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.Console.Common;


namespace Obrotro.MetaInstaller
{
    public static class LockedResourceHelper
    {
        /// <summary>
        /// Rebuilt on every get. Despite the name, it holds file paths whose holders are looked up,
        /// not process names.
        /// </summary>
        private static IList<string> ListOfProcessesThatCauseAdditionalReboot
        {
            get
            {
                return new List<string>
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "els.dll")
                    };
            }
        }

        /// <summary>
        /// Returns an empty list when no installed component names a module, and also when the
        /// lookup fails with anything other than EntryPointNotFoundException.
        /// </summary>
        public static IList<LockingProcessInfo> DetectProcessesThatMayCauseInstallationFailure(IList<IInstallableComponent> components)
        {
            Log.TraceMsg("Trying to detect background process(es) that may cause the upgrade to fail...");

            var listOfDependentModules = new List<string>();

            // This check and the component loop below return before any lookup, so only components
            // with some installed version contribute modules.
            if (components == null || !components.Any())
            {
                return new List<LockingProcessInfo>();
            }

            foreach (var component in components.Where(x => x.AVersionIsInstalled))
            {
                var modulesToVerify = component.GetModulesToVerifyComponentNotInUse();

                // A component may return null or no modules; either is skipped without error.
                if (modulesToVerify != null &&  modulesToVerify.Any())
                {
                    listOfDependentModules.AddRange(modulesToVerify);
                }
            }

            if (listOfDependentModules.Any())
            {
                try
                {
                    // Duplicate paths from different components are passed through as they are.
                    var details = ApiUtilities.FindLockingProcesses(listOfDependentModules);
                    if (details.Any())
                    {
                        Log.TraceMsg("Following user process(es) may cause the upgrade to fail, if they are not closed.");
                        details.ForEach(x => Log.TraceMsg("Process Id: {0}, Process Name: {1}, Window Title: {2}, User Name: {3}", x.ProcessId, x.ProcessName, x.WindowTitle, x.UserName));
                    }
                    else
                    {
                        Log.TraceMsg("No user process was detected that could cause installation failure.");
                    }

                    return details;
                }
                catch (EntryPointNotFoundException)
                {
                    // An EntryPointNotFoundException is thrown if the currently running Windows Operating System does not support the
                    // Restart Manager APIs. We have checks in place to avoid use of Restart Manager APIs on unsupported operating systems,
                    // and ideally this should never occur. However, a consumer of Restart Manager might gracefully handle EntryPointNotFoundException.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.TraceException(ex);
                }
            }
            else
            {
                Log.TraceMsg("None of the installed components have reported any module (DLL) that, if in use, could possibly cause the upgrade to fail.");
            }

            return new List<LockingProcessInfo>();
        }

        /// <summary>
        /// Unlike the method above, this returns null rather than an empty list when the lookup
        /// throws, so callers must check for null.
        /// </summary>
        public static IList<LockingProcessInfo> DetectProcessesThatMayCauseAdditionalReboot()
        {
            Log.TraceMsg("Trying to detect background process(es) that may cause an additional reboot during the upgrade...");
            try
            {
                var details = ApiUtilities.FindLockingProcesses(ListOfProcessesThatCauseAdditionalReboot);
                if (details.Any())
                {
                    Log.TraceMsg("Following user process(es) may cause an additional reboot, if they are not closed.");
                    details.ForEach(x => Log.TraceMsg("Process Id: {0}, Process Name: {1}, Window Title: {2}, User Name: {3}", x.ProcessId, x.ProcessName, x.WindowTitle, x.UserName));
                }
                else
                {
                    Log.TraceMsg("No user process was detected that could cause an additional reboot.");
                }

                return details;
            }
            catch (EntryPointNotFoundException)
            {
                // An EntryPointNotFoundException is thrown if the currently running Windows Operating System does not support the
                // Restart Manager APIs. We have checks in place to avoid use of Restart Manager APIs on unsupported operating systems,
                // and ideally this should never occur. However, a consumer of Restart Manager might gracefully handle EntryPointNotFoundException.
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }

            return null;
        }
    }
}
