namespace Obrotro.Dmc.Vda.Com
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using Common;
    using Microsoft.Win32;

    /// <summary>
    /// COM object of the listener service.
    /// </summary>
    [ComVisible(true)]
    [Guid(ClassId)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SessionObject : ReferenceCountedObject, ISessionObject, IDisposable 
    {
        /// <summary>
        /// CoClass uuid.
        /// </summary>
        internal const string ClassId = "7208BD48-B348-4A35-B870-EAD2CDF1670B";

        /// <summary>
        /// Default interface IID.
        /// </summary>
        internal const string InterfaceId = "375A85DA-C880-4206-B631-9EFE843B5FED";

        const int MAX_PATH = 1024;

        /// <summary>
        /// Threshold above which a file is treated as a large file
        /// </summary>
        const long LARGE_FILE_THRESHOLD = 50 * 1024 * 1024;

        /// <summary>
        /// Registry value that hides the names of the profile folders.
        /// </summary>
        private const string FOLDER_HIDDEN_KEY = "ProfileFoldersNameHidden";

        /// <summary>
        /// Regex chains for identifying App-V file name pattern in hosted application
        /// * Expression : [0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}\\[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}$
        ///   Sample Match:
        ///        "C:\\ProgramData\\AppData\\Microsoft\\AppV\\Client\\VFS\\Integration\\36f2a087-b919-4b93-8eda-c2a28e7e9f7c\\F1A55E7F-FB68-40C7-9C82-FDF0C2154304"
        /// </summary>
        private static readonly List<Regex> APPV_SEARCH_PATTERNS = 
            new List<Regex>
            { 
                 new Regex(@"[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}\\{1}[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}", RegexOptions.Compiled),
                 new Regex(@"Integration\\{1}[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}", RegexOptions.Compiled)
            };

        /// <summary>
        /// Class id of the Remote Assistance server.
        /// </summary>
        private static readonly Guid raSrvClsId = new Guid("3C3A70A7-A468-49B9-8ADA-28E11FCCAD5D");              
         
        /// <summary>
        /// The current window session's application
        /// </summary>
        private List<ApplicationData> runningTasks;

        /// <summary>
        /// List of running processes for current window session
        /// </summary>
        private List<ProcessData> runningProcesses;

        /// <summary>
        /// COM registration entry point.
        /// </summary>
        /// <param name="t">Type of the COM class being registered.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComRegisterFunction]
        private static void Register(Type t)
        {
            try
            {
                // Failures are logged and then rethrown, so that registration reports the error
                // instead of failing silently.
                RegasmHelper.RegasmRegisterLocalServer(t);
            }
            catch (Exception ex)
            {
                Log.TraceErr(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// COM Unregistration entry point.
        /// </summary>
        /// <param name="t">Type of the COM class being unregistered.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComUnregisterFunction]
        private static void Unregister(Type t)
        {
            try
            {
                // Failures are logged and then rethrown, so that unregistration reports the error.
                RegasmHelper.RegasmUnregisterLocalServer(t);
            }
            catch (Exception ex)
            {
                Log.TraceErr(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Determines whether a window is cloaked.
        /// </summary>
        /// <param name="hWnd">The window handle to check.</param>
        /// <returns>true if the window is cloaked; false otherwise.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">Failed to check whether a window is cloaked.</exception>
        static bool IsCloaked(IntPtr hWnd)
        {
            // isCloaked starts at 1 as an initial value only; it is overwritten whenever the DWM
            // call succeeds.
            int isCloaked = 1;

            // Query cloaked information synchronously
            int result = NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA_CLOAKED, ref isCloaked, sizeof(int));

            if (result != 0)
            {
                // DWM API calls are not expected to fail.
                throw new Win32Exception(result);
            }

            // Any nonzero cloak reason counts as cloaked, whether the window was cloaked by the
            // app, by the shell or by its owner.
            return isCloaked != (int)DwmCloaked.NONE;
        }

        /// <summary>
        /// Finds the opened windows 8 applications and adds them to list.
        /// </summary>
        private void EnumerateMetroApps()
        {
            Log.TraceMsg("Enumerating Windows 8 apps");
            List<string> enumeratedMetroApps = new List<string>();
            IntPtr windowHandle = NativeMethods.FindWindow("Windows.UI.Core.CoreWindow", null);
            // Only uncloaked CoreWindows are listed. Cloaked windows are skipped, and the search
            // ends when no further window is found.
            if (windowHandle != IntPtr.Zero)
            {
                StringBuilder sb = new StringBuilder(NativeMethods.GetWindowTextLength(windowHandle) + 1);
                NativeMethods.GetWindowText(windowHandle, sb, sb.Capacity);
                string windowTitle = sb.ToString();
                // Metro entries leave processId and type at their defaults. Only desktop windows
                // go through GetApplicationType.
                ApplicationData currentApp = new ApplicationData { title = windowTitle, windowHandle = windowHandle, status = !NativeMethods.IsHungAppWindow(windowHandle), };
                if (!IsCloaked(windowHandle))
                {
                    enumeratedMetroApps.Add(windowTitle);
                    this.runningTasks.Add(currentApp);
                }

                do
                {
                    windowHandle = NativeMethods.FindWindowEx(IntPtr.Zero, windowHandle, "Windows.UI.Core.CoreWindow", null);
                    if (windowHandle != IntPtr.Zero && !IsCloaked(windowHandle))
                    {
                        sb = new StringBuilder(NativeMethods.GetWindowTextLength(windowHandle) + 1);
                        NativeMethods.GetWindowText(windowHandle, sb, sb.Capacity);
                        windowTitle = sb.ToString();

                        // Titles are used to detect duplicates, so two separate CoreWindows with
                        // the same title produce only one entry.
                        if (!enumeratedMetroApps.Contains(windowTitle))
                        {
                            currentApp = new ApplicationData { title = windowTitle, windowHandle = windowHandle, status = !NativeMethods.IsHungAppWindow(windowHandle) };
                            enumeratedMetroApps.Add(windowTitle);
                            this.runningTasks.Add(currentApp);
                        }
                    }
                    else if (windowHandle == IntPtr.Zero)
                    {
                        // The loop ends when FindWindowEx returns zero; cloaked windows are
                        // skipped and the search goes on past them.
                        break;
                    }
                }
                while (true);

                enumeratedMetroApps.Clear();
                Log.TraceMsg("Finished enumerating Windows 8 apps");
            }
        }

        /// <summary>
        /// Sets the background color of the given background image
        /// </summary>
        /// <param name="foregroundImage">The image whose background must be changed</param>
        /// <param name="backgroundColour">The colour to be set as background</param>
        /// <returns>The given image with a new background colour</returns>
        static Bitmap SetBackgroundColour(Bitmap foregroundImage, Color backgroundColour)
        {
            // The canvas is one pixel larger in each direction, and the image is drawn at (1,1). A
            // 32x32 logo gives a 33x33 bitmap with a one-pixel strip of background along its top
            // and left edges.
            Bitmap finalImage = new Bitmap(foregroundImage.Width + 1, foregroundImage.Height + 1);
            using (Graphics g = Graphics.FromImage(finalImage))
            {
                using (SolidBrush sb = new SolidBrush(backgroundColour))
                {
                    g.FillRectangle(sb, 0, 0, foregroundImage.Width + 1, foregroundImage.Height + 1);
                    g.DrawImage(foregroundImage, new Point(1, 1));
                }
            }

            return finalImage;
        }

        static Bitmap RetrieveIconFromFolder(string rootFolder)
        {
            Bitmap image = null;

            // Handle the Windows Store specially
            if (rootFolder.Split('\\').Last().Equals("WinStore"))
            {
                image = SetBackgroundColour((Bitmap)Image.FromFile(@"C:\Windows\WinStore\images\logo.png"), ColorTranslator.FromHtml("#008A00"));
            }
            else
            {
                XmlDocument xmlManifest = new XmlDocument();
                xmlManifest.Load(rootFolder + "\\AppxManifest.xml");

                XmlNodeList visualElementsList = xmlManifest.GetElementsByTagName("VisualElements");
                if (visualElementsList.Count == 0)
                {
                    // A manifest with no VisualElements falls back to a system icon handle instead
                    // of a package logo.
                    image = Icon.FromHandle(new IntPtr(65575)).ToBitmap();
                }
                else
                {
                    string smallLogo = visualElementsList[0].Attributes["SmallLogo"].Value;
                    // The SmallLogo name up to its first dot is used as the base for three file
                    // names, tried in this order: targetsize-32, scale-80 and contrast-black. If
                    // none exists, image stays null.
                    string smallLogoPath = rootFolder + "\\" + smallLogo.Split('.')[0] + ".targetsize-32.png";
                    string smallLogoAlternatePath = rootFolder + "\\" + smallLogo.Split('.')[0] + ".scale-80.png";
                    string smallLogoContrastPath = rootFolder + "\\" + smallLogo.Split('.')[0] + ".contrast-black.png";

                    if (File.Exists(smallLogoPath))
                    {
                        // 32x32
                        image = (Bitmap)Image.FromFile(smallLogoPath);
                    }
                    else if (File.Exists(smallLogoAlternatePath))
                    {
                        // The scale-80 and contrast variants are drawn on the manifest's
                        // BackgroundColor, which must be present. Only the targetsize-32 image is
                        // used as it stands.
                        image = SetBackgroundColour((Bitmap)Image.FromFile(smallLogoAlternatePath), ColorTranslator.FromHtml(visualElementsList[0].Attributes["BackgroundColor"].Value));
                    }
                    else if (File.Exists(smallLogoContrastPath))
                    {
                        image = SetBackgroundColour((Bitmap)Image.FromFile(smallLogoContrastPath), ColorTranslator.FromHtml(visualElementsList[0].Attributes["BackgroundColor"].Value));
                    }
                }
            }

            return image;
        }

        /// <summary>
        /// Given the window handle returns the corresponding windows 8 app icon
        /// </summary>
        /// <param name="windowHandle">The window handle for which an icon must be found</param>
        /// <returns>The windows 8 app icon</returns>
        static Bitmap GetMetroAppIcon(IntPtr windowHandle)
        {
            // The below code is what we must do
            // window handle -> process id -> package full name -> install directory -> xml manifest -> get icon
            // However getting the icon is complicated for the IE metro app, so we have extra checks to get it
            int processId = 0;
            // A failed lookup leaves processId at 0. The OpenProcess and GetPackageId calls below
            // then run against that id.
            uint threadId = NativeMethods.GetWindowThreadProcessId(windowHandle, ref processId);
            if (threadId == 0)
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != 0)
                {
                    Log.TraceMsg("GetApplicationIcon::GetWindowThreadProcessId failed. Error: {0}", errorCode);
                }
            }

            IntPtr processHandle = NativeMethods.OpenProcess(ProcessAccessOption.PROCESS_QUERY_INFORMATION, false, processId);

            // Package Id
            int packageId = 0;
            // A length of zero with a null buffer asks only for the size needed. Any result other
            // than ERROR_INSUFFICIENT_BUFFER or APPMODEL_ERROR_NO_PACKAGE throws.
            int returnCode = NativeMethods.GetPackageId(processHandle, ref packageId, IntPtr.Zero);

            // Only a package buffer size or no package at all are expected here
            if (returnCode != NativeMethods.ERROR_INSUFFICIENT_BUFFER && returnCode != NativeMethods.APPMODEL_ERROR_NO_PACKAGE)
            {
                throw new Win32Exception();
            }

            Bitmap image = null;

            // Test if the app is the IE metro app
            if (returnCode == NativeMethods.APPMODEL_ERROR_NO_PACKAGE)
            {
                // Re-open the handle to the process
                processHandle = NativeMethods.OpenProcess(ProcessAccessOption.PROCESS_QUERY_INFORMATION | ProcessAccessOption.PROCESS_VM_READ, false, processId);

                StringBuilder filename = new StringBuilder(MAX_PATH);
                uint size = NativeMethods.GetModuleFileNameEx(processHandle, IntPtr.Zero, filename, MAX_PATH);
                if (size == 0)
                {
                    Log.TraceErr("GetModuleFileNameEx failed w/err 0x" + Marshal.GetLastWin32Error().ToString("X", CultureInfo.InvariantCulture));
                    NativeMethods.CloseHandle(processHandle);
                }

                string[] filepath = filename.ToString().Split('\\');

                if (filepath.Last().Equals("iexplore.exe"))
                {
                    image = SetBackgroundColour((Bitmap)Image.FromFile(@"C:\Program Files\Internet Explorer\images\smallLogo.scale-80.png"), ColorTranslator.FromHtml("#2672EC"));
                }
            }
            else
            {
                // Get the install directory
                IntPtr packageFullName = Marshal.AllocHGlobal(packageId + 100);
                IntPtr installDirectory = IntPtr.Zero;
                string installDirectoryString = string.Empty;
                try
                {
                    returnCode = NativeMethods.GetPackageId(processHandle, ref packageId, packageFullName);

                    if (returnCode != NativeMethods.ERROR_SUCCESS)
                    {
                        throw new Win32Exception();
                    }

                    // Get package path size
                    IntPtr pathSize = IntPtr.Zero;
                    returnCode = NativeMethods.GetPackagePath(packageFullName, 0, ref pathSize, IntPtr.Zero);
                    if (returnCode != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                    {
                        throw new Win32Exception();
                    }

                    // The path buffer is given the reported size in characters, as bytes, plus 100 bytes of margin.
                    installDirectory = Marshal.AllocHGlobal(pathSize.ToInt32() * sizeof(char) + 100);
                    returnCode = NativeMethods.GetPackagePath(packageFullName, 0, ref pathSize, installDirectory);
                    if (returnCode != NativeMethods.ERROR_SUCCESS)
                    {
                        throw new Win32Exception();
                    }

                    installDirectoryString = Marshal.PtrToStringAuto(installDirectory);
                }
                finally
                {
                    // Free finally in case both failure and success is complete
                    Marshal.FreeHGlobal(packageFullName);
                    // FreeHGlobal accepts IntPtr.Zero, so this is harmless when the path buffer
                    // was never allocated.
                    Marshal.FreeHGlobal(installDirectory);
                }

                // Make use of the new retrieve function created for explicit access of Xml Manifest
                image = RetrieveIconFromFolder(installDirectoryString);
            }

            NativeMethods.CloseHandle(processHandle);

            return image;
        }
        
        /// <summary>
        /// Delegate for callback function used to enumerate windows and return observer status.
        /// </summary>
        /// <returns>If true - continue enumerating, else - stop enumerating.</returns>
        private bool EnumDesktopWindowsProc(IntPtr windowHandle, int lParam)
        {
            // Returning true keeps EnumDesktopWindows going; every filter in this callback skips
            // the window rather than stopping the enumeration.
            if (!IsAltTabWindow(windowHandle))
            {
                return true;
            }

            // Find the ghost window from the hung window and skip it as we will get the real process id
            if (NativeMethods.IsHungAppWindow(windowHandle) && NativeMethods.GhostWindowFromHungWindow(windowHandle) != IntPtr.Zero)
            {
                return true;
            }

            uint processId = 0;
            uint threadId = NativeMethods.GetWindowThreadProcessId(windowHandle, ref processId);
            if (threadId == 0)
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != 0)
                {
                    Log.TraceMsg("EnumDesktopWindowsProc::GetWindowThreadProcessId failed. Error: {0}", errorCode);
                }
            }

            var lpString = new StringBuilder(255);
            
            // The capacity passed is one more than the StringBuilder holds. A return of 0 with no
            // last error just means the title is empty, and the filter below handles that.
            if (NativeMethods.GetWindowText(windowHandle, lpString, lpString.Capacity + 1) == 0)
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != 0)
                {
                    Log.TraceMsg("EnumDesktopWindowsProc::GetWindowText failed. Error: {0}", errorCode);

                    // Not returning false is it may cause a problem(meaning window not shown) for other windows too.
                    return true;
                }
            }

            string windowTitle = lpString.ToString();
            // Untitled windows and titles in filters, such as "Windows Task Manager", are left out
            // of the list.
            if ((string.IsNullOrEmpty(windowTitle)) || (filters.Contains(windowTitle)))
            {
                // In this case, other visible windows will be ignored.
                 return true;
            }

            var windowStyle = NativeMethods.GetWindowLong(windowHandle, NativeMethods.GWL_STYLE);
            Log.TraceMsg("Window tiltle is {0}, window handle stype is 0x{1:X}", windowTitle, windowStyle);

            // The Window should be a top (parent) window and should be visible
            // pinvoke.net: Make sure the specified window has a sizing border and a maximize button and is visible.

            if ((windowStyle & NativeMethods.DESIRED_WS) != NativeMethods.DESIRED_WS)
            {
                if ((windowStyle & NativeMethods.WS_CLIPCHILDREN) == NativeMethods.WS_CLIPCHILDREN)
                {
                    Log.TraceMsg("This is the window from ICA session.");
                }
                else
                {
                    Log.TraceMsg("Probably this is a hidden window. Ignore it.");
                    return true;
                }
            }

            var desktopApplicaiton = new ApplicationData
            {
                title = windowTitle,
                windowHandle = windowHandle,
                status = !NativeMethods.IsHungAppWindow(windowHandle),
                processId = (int)processId
            };

            // The type is worked out from the title first; the App-V check opens the process, so
            // it runs only when the title test fails.
            desktopApplicaiton.type = GetApplicationType(desktopApplicaiton);

            runningTasks.Add(desktopApplicaiton);
            return true;
        }

        /// <summary>
        /// Given the process ID of the parent process, retrieves its version info description
        /// </summary>
        /// <param name="processId">The process ID of the parent process</param>
        /// <returns>The description retrieved from the version info of the parent process</returns>
        /// <exception cref="ComponentModel.Win32Exception"></exception>
        static string GetMainModuleFileDescription(int processId)
        {
            Log.TraceMsg("GetMainModuleFileDescription() is called for processId: {0} ", processId);

            string description = string.Empty;

            var fileName = new StringBuilder(260);
            int lastError = 0;

            // Limited query access is enough for QueryFullProcessImageName. The last error is
            // saved here so that the error can be reported if the handle is zero.
            IntPtr processHandle = NativeMethods.OpenProcess(ProcessAccessOption.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);

            lastError = Marshal.GetLastWin32Error();
            if (processHandle != IntPtr.Zero)
            {
                int moduleFileNameLength = fileName.Capacity;
                NativeMethods.QueryFullProcessImageName(processHandle, 0, fileName, ref moduleFileNameLength);

                lastError = Marshal.GetLastWin32Error();

                if (fileName.Length > 0)
                {
                    try
                    {
                        description = FileVersionInfo.GetVersionInfo(fileName.ToString()).FileDescription;
                    }
                    catch (Exception ex)
                    {
                        Log.TraceMsg("Failed to get FileVersionInfo.GetVersionInfo() object for fileName : {0} with Exception = {1} ", fileName, ex);
                        // Any error from reading the version info is rethrown as a Win32Exception
                        // carrying the message, so callers need to handle only that one exception
                        // type.
                        throw new Win32Exception(ex.Message);
                    }
                }
                else
                {
                    throw new Win32Exception(lastError);
                }
            }
            else
            {
                throw new Win32Exception(lastError);
            }

            Log.TraceMsg("GetMainModuleFileDescription() is returning with description = {0} ", description);
            return description;
        }

        /// <summary>
        /// This will check the 'TaskManagerDataDisplayed' key in
        /// \\HKLM\\Software\\Obrotro\\Director, if the flag is turned off then
        /// no application data should be displayed.
        /// </summary>
        /// <returns>
        /// True if application data is allowed to display, otherwise false.
        /// </returns>
        private static bool isDisplayAllowed()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Director"))
            {
                if (regKey != null)
                {
                    // If the value is missing it defaults to 1. Only a value that parses as
                    // exactly 0 turns display off; values that do not parse leave it on.
                    string displayKeyStr = regKey.GetValue("TaskManagerDataDisplayed", 1).ToString();
                    int displayKey = 1;  // Default
                    if (int.TryParse(displayKeyStr, out displayKey))
                    {
                        if (displayKey == 0)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This will check if the keyName is marked as true in registry or not.
        /// returns false if not enabled else it will return true.
        /// </summary>
        /// <returns>
        /// True if the registry value is enabled, otherwise false.
        /// </returns>
        /// <param name="keyName">Registry key to be checked</param>
        private static bool isRegistryKeyEnabled(string keyName)
        {
            bool isEnbaled = false;
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Director"))
                {
                    if (regKey != null)
                    {
                        // A missing value defaults to 0, which is false. Convert.ToBoolean accepts
                        // numbers (nonzero is true) and the strings "True" and "False". A value it
                        // cannot convert throws, and the catch below turns that into false.
                        object value = regKey.GetValue(keyName, 0);
                        if (value != null)
                        {
                            isEnbaled = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Error while fetching registry key value: {0}", ex.Message);
            }

            return isEnbaled;
        }

        /// <summary>
        /// Get the list of running applications in this session (including hung applications)
        /// </summary>
        /// <returns>
        /// Array of ApplicationData objects describing currently running programsas in this session
        /// </returns>
        public ApplicationData[] GetApplicationData() 
        {
            // Docked off to disallow application enumeration.
            if (!isDisplayAllowed())
            {
                // When display is turned off, the shared list is cleared and an empty array is
                // returned without taking syncObj.
                runningTasks.Clear();
                return runningTasks.ToArray();
            }

            lock (this.syncObj)
            {
                Log.TraceMsg("Enumerating all appications");
                runningTasks.Clear();
                // If EnumDesktopWindows fails, any windows collected before the failure are
                // discarded. Metro apps are still added on Windows 8 and later.
                if (NativeMethods.EnumDesktopWindows(IntPtr.Zero, this.EnumDesktopWindowsProc, IntPtr.Zero) == false)
                {
                    Trace.TraceError("EnumDesktopWindows failed w/err 0x" + Marshal.GetLastWin32Error().ToString("X", CultureInfo.InvariantCulture));
                    runningTasks.Clear();
                }

                if (OSUtil.IsWindows8OrGreater())
                {
                    this.EnumerateMetroApps();
                }

                // A copy is returned, so callers never share runningTasks, which the next call
                // clears.
                var res = runningTasks.ToArray();
                Log.TraceMsg("Finished enumerating all applications");
                return res;
            }
        }
        
        /// <summary>
        /// Terminate an application by window handle
        /// </summary>
        /// <param name="windowHandle">The handle of the window to terminate.</param>
        /// <returns>Should return 0 if success, if 19 the window handle was not found</returns>
        public int TerminateWindow(IntPtr windowHandle) 
        {
            Log.TraceMsg("ENTRY: TerminateWindow() called");
            Log.TraceMsg("Attempting to terminate window with handle: " + windowHandle.ToInt32());
            int retVal = 0;

            // A hung window cannot process WM_SYSCOMMAND, so its process is killed instead. A
            // window that responds is only asked to close.
            if (NativeMethods.IsHungAppWindow(windowHandle))
            {
                Log.TraceMsg("Window is not responding, attempting to force close application");

                // Get the hung window handle first as we will be successful only if we actually kill it
                IntPtr hungWindowHandle = NativeMethods.HungWindowFromGhostWindow(windowHandle);
                Log.TraceMsg("Converted ghost window handle to hung window handle: " + hungWindowHandle.ToInt32());
                uint pid = 0;

                if (hungWindowHandle.ToInt32() != 0)
                {
                    NativeMethods.GetWindowThreadProcessId(hungWindowHandle, ref pid);
                }
                else
                {
                    Log.TraceMsg("HungWindowHandle is 0, trying original window handle");
                    NativeMethods.GetWindowThreadProcessId(windowHandle, ref pid);
                }

                Log.TraceMsg("Process ID of not responding application " + pid + ",attempting to end process");

                if (pid != 0)
                {
                    retVal = EndProcess((int)pid);
                }
                else
                {
                    Log.TraceMsg("PID of process 0, cannot end application");
                }
            }
            else
            {
                // PostMessage does not wait for the window. A return of 0 means only that SC_CLOSE
                // was queued, not that the application closed or agreed to close.
                bool postRet = NativeMethods.PostMessage(windowHandle, (uint)NativeMethods.WM_SYSCOMMAND, new UIntPtr(NativeMethods.SC_CLOSE), IntPtr.Zero);
                if (!postRet)
                {
                    retVal = Marshal.GetLastWin32Error();
                }

                if (retVal != 0)
                {
                    Log.TraceErr("PostMessage API failed w/err 0x" + retVal.ToString("X", CultureInfo.InvariantCulture));
                }
            }

            Log.TraceMsg("EXIT: TerminateWindow() returning");
            return retVal;
        }

        /// <summary>
        /// Get the icon for window
        /// </summary>
        /// <param name="windowHandle">Handle to an application window, get from Task Manager</param>
        /// <returns>The icon succeed return icon data, fail return null</returns>
        public byte[] GetApplicationIcon(IntPtr windowHandle) 
        {
            byte[] bytes = null;

            // Both the buffer and the count passed to GetClassName are 512, so a long class name
            // is truncated rather than overrunning the buffer.
            StringBuilder name = new StringBuilder(512);  // To add buffer overflow reject with existing buffer.
            int retVal = NativeMethods.GetClassName(windowHandle, name, 512);
            if (retVal == 0)
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != 0)
                {
                    Log.TraceMsg("GetApplicationIcon::GetClassName failed. Error: {0}", errorCode);
                }
            }

            // Check if the handle is to a metro app
            if (name.ToString().Equals("Windows.UI.Core.CoreWindow") && OSUtil.IsWindows8OrGreater())
            {
                Log.TraceMsg("Getting image for metro app with handle {0}", windowHandle);
                Bitmap image = GetMetroAppIcon(windowHandle);

                using (MemoryStream ms = new MemoryStream())
                {
                    if (image != null)
                    {
                        image.Save(ms, ImageFormat.Png);
                        bytes = ms.ToArray();
                    }
                }

                Log.TraceMsg("Finished getting image for metro app with handle {0}", windowHandle);
            }
            else
            {
                IntPtr iconHandle = NativeMethods.GetAppIcon(windowHandle);
                if (iconHandle != IntPtr.Zero)
                {
                    Log.TraceMsg("Getting icon for non-metro app with handle {0}", windowHandle);
                    Bitmap image = Icon.FromHandle(iconHandle).ToBitmap();

                    using (MemoryStream ms = new MemoryStream())
                    {
                        image.Save(ms, ImageFormat.Png);
                        bytes = ms.ToArray();
                    }

                    Log.TraceMsg("Finished getting icon for non-metro app with handle {0}", windowHandle);
                }

                // DestroyIcon is called after the icon has been turned into a bitmap, and also
                // when the handle is zero.
                NativeMethods.DestroyIcon(iconHandle);
            }

            return bytes;
        }

        /// <summary>
        /// Check if the incoming string is a valid IpV4 address.
        /// </summary>
        /// <param name="ipAddr">Incoming IP address string.</param>
        /// <returns>return if the incoming IP address is V4 or not.</returns>
        private static bool IsIpV4Addr(string ipAddr)
        {
            Regex ipv4Regex = new Regex(
                @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$",
                RegexOptions.Singleline
                | RegexOptions.ExplicitCapture);
            return ipv4Regex.IsMatch(ipAddr);
        }

        /// <summary>
        /// Check if the current machine has IPv6 only or if it has IPv4.
        /// </summary>
        /// <returns>true, if the current machine has IpV6 only address.</returns>
        private static bool IsPureIpV6()
        {
            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var unicastIPAddressInformation in netInterface.GetIPProperties().UnicastAddresses)
                {
                    if (IsIpV4Addr(unicastIPAddressInformation.Address.ToString())
                        && !unicastIPAddressInformation.Address.ToString().Equals("127.0.0.1")) 
                    {
                        // It is already not a pure V6 address-Already host has a V4 address.
                        return false;
                    }
                }
            }

            // There is no V4 address.Thus we are sure that it is a pure V6 address.
            return true;
        }

        /// <summary>
        /// Generate MSRA ticket using msra.exe from System32
        /// </summary>
        /// <returns>MSRA ticket string</returns>
        private static string GenerateMSRATicket()
        {
            string msraTicket = string.Empty;
            string msraProcess = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msra.exe");
            string expertCommand = "/saveasfile ";
            // The file name uses a 12-hour clock with fractions of a second. Two calls at the same
            // time of day, morning and afternoon, would produce the same name.
            string tempFile = Path.GetTempPath() + "Invitation_" + DateTime.Now.ToString("hh_mm_ss_ffff", CultureInfo.InvariantCulture) + ".msrcincident";
            Log.TraceMsg(tempFile);
            if (File.Exists(msraProcess))
            {
                using (Process msra = new Process())
                {
                    msra.StartInfo.UseShellExecute = true;
                    msra.StartInfo.RedirectStandardOutput = false;
                    msra.StartInfo.FileName = msraProcess;
                    msra.StartInfo.Arguments = expertCommand + tempFile;
                    bool started = msra.Start();
                    int sleepCount = 1;
                    if (started)
                    {
                        // Wait for the ticket file to be written.
                        while (!File.Exists(tempFile) && sleepCount <= 5)
                        {                               
                            Thread.Sleep(200 * sleepCount++);
                        }

                        try
                        {
                            msraTicket = File.ReadAllText(tempFile);

                            if (string.IsNullOrEmpty(msraTicket))
                            {
                                Log.TraceErr("Ticket file is empty. Close all msra.exe processes and try again");
                                throw new COMException("Ticket file is empty. Close all msra.exe processes and try again");
                            }
                        }
                        catch (FileNotFoundException ex)
                        {
                            string errorMsg = "Could not create ticket file. Ensure that msra.exe is not already running";
                            Log.TraceErr(errorMsg, ex.Message);
                            throw new COMException(errorMsg);
                        }
                    }
                    else
                    {
                        Log.TraceErr("Could not start Remote Assistance process on the machine");
                        throw new COMException("Could not start Remote Assistance process on the machine");
                    }
                }
            }
            else
            {
                Log.TraceErr("Could not find msra.exe, verify that Remote Assistance is enabled");
                throw new COMException("Could not find msra.exe, verify that Remote Assistance is enabled");
            }

            return msraTicket.TrimStart(' ');
        }

        /// <summary>
        /// Use IRAServer to generate the configuration string.
        /// </summary>
        /// <returns>Return if the configuration string is well generated</returns>
        public string GetRAConnectionString() 
        {
            string connectStr = null;

            // Check if OS is V6 or V4.
            if (IsPureIpV6())
            {
                // Generate MSRA ticket using msra.exe from System32
                connectStr = GenerateMSRATicket();
            }
            else
            {
                IRAServer expert = null;
                try
                {
                    expert = (IRAServer)Activator.CreateInstance(Type.GetTypeFromCLSID(raSrvClsId));
                    expert.GetNoviceUserInfo(ref connectStr);
                }
                catch (COMException ex)
                {
                    Log.TraceErr("Exception getting RA connection string, verify whether RemoteAssistance feature is enabled on the machine: {0}", ex.Message);
                    throw;
                }
                finally
                {
                    try
                    {
                        if (expert != null)
                        {
                            // The RA server's RCW is released right away in every case, rather
                            // than waiting for the finalizer.
                            Marshal.ReleaseComObject(expert);
                        }
                    }
                    catch (InvalidComObjectException ex)
                    {
                        Log.TraceErr("Exception releasing COM objects: {0}", ex.Message);
                    }
                }
            }

            return connectStr;
        }

        /// <summary>
        /// Terminate a process by ID
        /// </summary>
        /// <param name="processId">The Process ID of the process to terminate</param>
        /// <returns>Should return 0 if success, if 19 the window handle was not found</returns>
        public int EndProcess(int processId) 
        {
            int retVal = 0;

            IntPtr processHandle = NativeMethods.OpenProcess(ProcessAccessOption.PROCESS_TERMINATE, false, processId);
            if (processHandle != IntPtr.Zero)
            {
                // If TerminateProcess fails, a zero-timeout wait checks whether the process has
                // already exited. If it has, the call is reported as a success (0) and the error
                // is ignored.
                if (!NativeMethods.TerminateProcess(processHandle, 0))
                {
                    retVal = Marshal.GetLastWin32Error();

                    // If the Last Error text is contain unexpected value.try to double check the exit status of the process
                    uint exitcode = NativeMethods.WaitForSingleObject(processHandle, 0);

                    if (exitcode != (uint)WaitForSingleObject_RetVal.WAIT_TIMEOUT)
                    {
                        // Exited.Some time TerminateProcess will get error=5(titled as Access Denied :(-)
                        Trace.TraceInformation("Ignoring the error while terminating the Process for successful termination. return value={0}", exitcode);
                        retVal = 0;
                    }
                    else
                    {
                        // Still running.
                        Log.TraceErr("TerminateProcess failed w/err 0x{0}", retVal.ToString("X", CultureInfo.InvariantCulture));
                    }
                }

                NativeMethods.CloseHandle(processHandle);
            }
            else
            {
                // A failed OpenProcess returns the Win32 error code, so callers get a nonzero
                // value when the process is gone or access is denied.
                retVal = Marshal.GetLastWin32Error();
                Log.TraceErr("OpenProcess failed w/err 0x{0}", retVal.ToString("X", CultureInfo.InvariantCulture));
            }

            return retVal;
        }

        /// <summary>
        /// Enumerate processes seen by RDP.
        /// </summary>
        /// <param name="windowsSessionId">window session ID </param>
        /// <returns>processes</returns>
        public unsafe ProcessData[] GetProcessData(uint windowsSessionId) 
        {
            // syncObj serialises calls that share the runningTasks and runningProcesses lists.
            lock (this.syncObj)
            {
                // The list may have data from previous call, especially if GetProcessData was called on objects that implement IDisposable
                runningProcesses.Clear();

                // Get all processes for a given session
                const uint wtsAllSessions = uint.MaxValue - 1;  // MaxValue is WTS_ANY_SESSION, we want all so take one off
                IntPtr processesPtr = IntPtr.Zero;
                int processCount = 0, returnCode = 0;

                // A session id of 0 is taken to mean every session. It is replaced with
                // uint.MaxValue - 1 before the call.
                if (windowsSessionId == 0)
                {
                    windowsSessionId = wtsAllSessions;
                }

                // if interop call WTSEnumerateProcessesEx fails.
                if (!NativeMethods.WTSEnumerateProcessesEx(IntPtr.Zero, ref returnCode, (int)windowsSessionId, ref processesPtr, ref processCount))
                {
                    Trace.TraceError("WTSEnumerateProcessesEx failed w/err 0x" + Marshal.GetLastWin32Error().ToString("X", CultureInfo.InvariantCulture));
                    // On failure this returns null rather than an empty array, and
                    // runningProcesses has already been cleared.
                    return null;
                }

                IntPtr processes = processesPtr;
                for (int i = 0; i < processCount; i++)
                {
                    WTS_PROCESS_INFO proc_info = new WTS_PROCESS_INFO();
                    proc_info = (WTS_PROCESS_INFO)Marshal.PtrToStructure(processesPtr, typeof(WTS_PROCESS_INFO));
                    // The process image name is stored in
                    // ProcessName, and only PID 0 has its name replaced.
                    string processName = Marshal.PtrToStringAuto(proc_info.pProcessName);

                    // http://support.microsoft.com/kb/305484
                    // http://support.microsoft.com/kb/243330
                    /* 3 well-known SID(s):
                       * Microsoft Local System NT AUTHORITY\SYSTEM S-1-5-18
                        * Microsoft Local Service NT AUTHORITY\LOCAL SERVICE S-1-5-19
                        * Microsoft Network Service NT AUTHORITY\NETWORK SERVICE S-1-5-20
                       *      */
                    if (proc_info.ProcessID <= 4)
                    {
                        // Process IDs 0 through 4 get the Local System SID (S-1-5-18) in place of
                        // whatever user SID the enumeration returned, so that those low IDs always
                        // resolve to SYSTEM.
                        NativeMethods.ConvertStringSidToSid("S-1-5-18", ref proc_info.pUserSid);
                    }

                    string account = string.Empty;
                    string domain = string.Empty;
                    SID_NAME_USE category = 0;

                    if (proc_info.pUserSid != IntPtr.Zero)
                    {
                        if (!GetAccountFromSid(proc_info.pUserSid, ref account, ref domain, ref category))
                        {
                            // This is one source of intermittent errors for explorer.exe processes.
                            Log.TraceErr("Unable to find the user name for Process:{0}", processName);
                        }
                    }
                    else
                    {
                        account = string.Empty;
                    }

                    // The pointer moves one WTS_PROCESS_INFO forward on each pass. The start
                    // address is kept in processes so that WTSFreeMemoryEx gets the base of the
                    // block, not the advanced pointer.
                    processesPtr = new IntPtr(processesPtr.ToInt64() + Marshal.SizeOf(proc_info));
                    if (proc_info.ProcessID == 0)
                    {
                        processName = "System Idle Process";
                    }

                    ProcessData procData = new ProcessData { ProcessId = proc_info.ProcessID, SessionId = proc_info.SessionID, ProcessName = processName, UserName = account };
                    runningProcesses.Add(procData);
                }

                // Free the memory returned by WTSEnumerateProcessesEx
                NativeMethods.WTSFreeMemoryEx(returnCode, processes, processCount);

                return runningProcesses.ToArray();
            }
        }

        /// <summary>
        /// This function gets the size of all the folders in the 
        /// current user profile 
        /// </summary>
        /// <returns>The container array with all the SubProfile info references</returns>
        public ProfileFolderData[] GetProfileFolders()
        {
            Log.TraceEntryExit("GetProfileFolders called in SessionObject");
            List<ProfileFolderData> subFolderData = new List<ProfileFolderData>();

            // Check if the Hidden registry key is disabled.
            bool isDirNameShown = !isRegistryKeyEnabled(FOLDER_HIDDEN_KEY);
            string hiddenDirName = "-1";
            string rootDirName = "PLOAD_CA72F828-A11D-4F6D-AFC4-D7BF383BA84E";
            lock (this.syncObj)
            {
                string profileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                Log.TraceMsg("GetProfileFolders: User profile path is: {0}", profileDir);

                uint filesCount, largeFileCount;
                ulong folderSize;
                bool isAccessException = false;
                
                try
                {
                    // First enumerate the files in the  User Profile Folder
                    uint rootFileCount = 0;
                    uint rootLargeFileCount = 0;
                    ulong rootFolderSize = 00;
                    // Only the files lying directly in the profile root are counted here.
                    // Subfolders are reported one entry each in the loop below, so nothing is
                    // counted twice.
                    foreach (var file in new DirectoryInfo(profileDir).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                    {
                        // Every file length is added into a ulong. Files above
                        // LARGE_FILE_THRESHOLD (50 * 1024 * 1024 = 52,428,800 bytes) are also
                        // counted as large; a file of exactly that size is not.
                        rootFolderSize += (ulong)file.Length;
                        rootFileCount++;
                        if (file.Length > LARGE_FILE_THRESHOLD)
                        {
                            rootLargeFileCount++;
                        }
                    }

                    // The root entry always uses the fixed rootDirName marker as its name, even
                    // when folder names are not hidden.
                    ProfileFolderData rootFolder = new ProfileFolderData
                    {
                        FolderName = rootDirName,
                        FolderFileCount = rootFileCount,
                        LargeFileCount = rootLargeFileCount,
                        FolderSize = rootFolderSize,
                        IsAccessException = false
                    };

                    subFolderData.Add(rootFolder);
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Exception in first level while retrieving folder details: {0}", ex.Message);
                }

                try 
                {
                    List<string> subFolders = new List<string>(Directory.EnumerateDirectories(profileDir));
                    foreach (string subFolder in subFolders) 
                    {
                        Log.TraceMsg("Getting details for directory: " + subFolder);
                        isAccessException = GetFolderDetails(subFolder, out filesCount, out folderSize, out largeFileCount);
                        // A subfolder is added to the result only when GetAccumulatedFolderDetails
                        // did not report an access failure. Otherwise it is logged and left out
                        // completely.
                        if (!isAccessException) 
                        {
                            Log.TraceMsg("Retrieval succesful for directory: " + subFolder);
                            ProfileFolderData currFolder = new ProfileFolderData
                            {
                                FolderName = isDirNameShown ? 
                                    subFolder.Substring(subFolder.LastIndexOf("\\", StringComparison.CurrentCulture) + 1)
                                    : hiddenDirName,
                                FolderFileCount = filesCount,
                                LargeFileCount = largeFileCount,
                                FolderSize = folderSize,
                                IsAccessException = isAccessException
                            };
                            subFolderData.Add(currFolder);
                            Log.TraceMsg("Added folder object for directory: " + subFolder);
                        }
                        else 
                        {
                            Log.TraceMsg("Could not retrieve folder details for: " + subFolder);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Exception while retrieving folders list, exception: {0}", ex.Message);
                }
            }

            Log.TraceEntryExit("GetProfileFolders returning in SessionObject");
            return subFolderData.ToArray();
        }

        /// <summary>
        /// Recursively retrieves details for Folders, Files and Large Files 
        /// in the given Folder. 
        /// Returns accumulated data or true in case of Access Exception
        /// </summary>
        /// <param name="dirPath">Path of the directory in question</param>
        /// <param name="filesCount">Total number of files accumulated</param>
        /// <param name="folderSize">Total folder size accumulated</param>
        /// <param name="largeFileCount">Total number of large files accumulated</param>
        /// <returns>true in case of Access Exception encountered</returns>
        static bool GetFolderDetails(string dirPath, out uint filesCount, out ulong folderSize, out uint largeFileCount) 
        {
            Log.TraceEntryExit("GetFolderDetails called in SessionObject for directory:" + dirPath);
            bool isAccessException = false;
            filesCount = 0;
            folderSize = 0;
            largeFileCount = 0;

            try 
            {
                foreach (var file in new DirectoryInfo(dirPath).EnumerateFiles("*", SearchOption.AllDirectories)) 
                {
                    folderSize += (ulong)file.Length;
                    filesCount++;
                    if (file.Length > LARGE_FILE_THRESHOLD) 
                    {
                        largeFileCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // If a recursive walk throws anywhere under dirPath, all counts from that walk are
                // thrown away and recomputed one level at a time. That way, one unreadable
                // subfolder loses only its own totals.
                isAccessException = GetAccumulatedFolderDetails(dirPath, out filesCount, out folderSize, out largeFileCount);
                Log.TraceErr("Exception in first level while retrieving folder details: {0}", ex.Message);
            }
                
            Log.TraceEntryExit("GetFolderDetails returning in SessionObject for directory:" + dirPath);
            return isAccessException;
        }

        /// <summary>
        /// Retrieves details for Folders, Files and Large Files in the given Folder.
        /// Also enumerates into each sub folder one level further and adds the total value to the accumulated count.
        /// Returns accumulated data and true in case of Access Exception
        /// </summary>
        /// <param name="dirPath">Path of the directory in question</param>
        /// <param name="filesCount">Total number of files accumulated</param>
        /// <param name="folderSize">Total folder size accumulated</param>
        /// <param name="largeFileCount">Total number of large files accumulated</param>
        /// <returns>true in case of Access Exception encountered</returns>
        static bool GetAccumulatedFolderDetails(string dirPath, out uint filesCount, out ulong folderSize, out uint largeFileCount)
        {
            Log.TraceEntryExit("GetAccumulatedFolderDetails called in SessionObject for directory:" + dirPath);
            bool isAccessException = false;
            filesCount = 0;
            folderSize = 0;
            largeFileCount = 0;

            try 
            {
                // Iterate over the folder in question to total up files threshold in the folder directly.
                foreach (var file in new DirectoryInfo(dirPath).EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                {
                    folderSize += (ulong)file.Length;
                    filesCount++;
                    if (file.Length > LARGE_FILE_THRESHOLD) 
                    {
                        largeFileCount++;
                    }
                }

                // Enumerate into each sub folder and total up file count threshold 
                // irrespective of inner access exceptions.
                List<string> subFolders = new List<string>(Directory.EnumerateDirectories(dirPath));
                foreach (string subFolder in subFolders) 
                {
                    try 
                    {
                        // Each subfolder is walked recursively inside its own try block, so one
                        // exception drops only that subfolder's contribution.
                        foreach (var file in new DirectoryInfo(subFolder).EnumerateFiles("*", SearchOption.AllDirectories)) 
                        {
                            folderSize += (ulong)file.Length;
                            filesCount++;
                            if (file.Length > LARGE_FILE_THRESHOLD) 
                            {
                                largeFileCount++;
                            }
                        }
                    }
                    catch (Exception ex) 
                    {
                        Log.TraceErr("GetAccumulatedFolderdetails: Exception while retrieving folder details: {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("GetAccumulatedFolderdetails: Exception while enumerating directorie in folder {0}, exception: {1} ", dirPath, ex.Message);
                // True is returned only when dirPath itself, or the list of its subfolders, cannot
                // be read. Failures inside a subfolder are logged and skipped, and the partial
                // totals are kept.
                isAccessException = true;
            }
            
            return isAccessException;
        }

        /// <summary>
        /// util to get SID details.
        /// </summary>
        /// <param name="SID">SID of the object in question</param>
        /// <param name="account">user account name</param>
        /// <param name="domain">domain name for account</param>
        /// <param name="category">category for SID</param>
        /// <returns>return boolean to indicate success/failure.</returns>
        private static bool GetAccountFromSid(IntPtr SID, ref string account, ref string domain, ref SID_NAME_USE category)
        {
            StringBuilder accBuf = new StringBuilder();
            StringBuilder domainBuf = new StringBuilder();

            int accBufSize = 0;
            int domainBufSize = 0;
            SID_NAME_USE foundCategory = 0;

            // The first call uses zero-length buffers to learn the sizes it needs.
            // ERROR_INSUFFICIENT_BUFFER is the expected result and is treated as a success, so the
            // second call goes ahead.
            bool retVal = NativeMethods.LookupAccountSid(null, SID, accBuf, ref accBufSize, domainBuf, ref domainBufSize, ref foundCategory);
            if (!retVal && (Marshal.GetLastWin32Error() == NativeMethods.ERROR_INSUFFICIENT_BUFFER))
            {
                retVal = true;
            }

            if (retVal)
            {
                // The sizes reported by the first call are used to allocate the buffers for the
                // second call. The ref outputs are written only when that second call succeeds.
                accBuf = new StringBuilder(accBufSize);
                domainBuf = new StringBuilder(domainBufSize);
                retVal = NativeMethods.LookupAccountSid(null, SID, accBuf, ref accBufSize, domainBuf, ref domainBufSize, ref foundCategory);
                if (retVal)
                {
                    account = accBuf.ToString();
                    domain = domainBuf.ToString();
                    category = foundCategory;
                }
            }

            return retVal;
        }

        private static bool IsAppVApplication(ApplicationData data)
        {
            Log.TraceMsg("IsAppVApplication: looking for App-V Application");
            StringBuilder moduleFileName = new StringBuilder(MAX_PATH);

            // Open the process handle for querying information and reading its memory
            IntPtr processHandle = NativeMethods.OpenProcess(ProcessAccessOption.PROCESS_QUERY_INFORMATION | ProcessAccessOption.PROCESS_VM_READ, false, data.processId);
            int opError = Marshal.GetLastWin32Error();
            if (processHandle != IntPtr.Zero)
            {
                // Notes:
                // 1) We've hit a case where GetModuleFailNameEx returns 0 but GetLastError was set to 0
                //    err 0x000002077 & 2076 = ERROR_CHILD_NOT_COMPLETE/ERROR_APP_DATA_NOT_FOUND, seems to occur right after launch
                // 2) Consider changing this to GetModuleBaseName() for speed
                // 3) Could use m_process.MainModule.FileName, but that is too slow (300ms); opening process handle is much faster (< 1ms)
                if (NativeMethods.GetModuleFileNameEx(processHandle, IntPtr.Zero, moduleFileName, MAX_PATH) == 0)
                {
                    Log.TraceErr("GetModuleFileNameEx failed w/err 0x" + Marshal.GetLastWin32Error().ToString("X", CultureInfo.InvariantCulture));
                    NativeMethods.CloseHandle(processHandle);
                    return false;
                }

                NativeMethods.CloseHandle(processHandle);

                string filename = moduleFileName.ToString();

                // Check each reg-ex expression to determine whether a non empty string is returned
                foreach (Regex expression in APPV_SEARCH_PATTERNS)
                {
                    Match match = expression.Match(filename);
                    if (match.Success)
                    {
                        return true;
                    }
                }
            }
            else
            {
                Log.TraceErr("IsAppVApplication: OpenProcess failed w/err 0x{0}", opError.ToString("X", CultureInfo.InvariantCulture));
            }

            Log.TraceMsg("IsAppVApplication: returning");
            return false;
        }
        
        private static bool IsHostedApplication(string title)
        {
            title = title.Trim();
            // A title counts as hosted if, after trimming, it ends in a literal double backslash
            // followed by "Remote", or in " - Obrotro Receiver". Case is ignored.
            return title.EndsWith(@"\\Remote", StringComparison.OrdinalIgnoreCase) || title.EndsWith(@" - Obrotro Receiver", StringComparison.OrdinalIgnoreCase);
        }

        private static ApplicationType GetApplicationType(ApplicationData data)
        {
            Log.TraceMsg("GetApplicationType() Enter");
            ApplicationType appType = ApplicationType.Local;

            if (IsHostedApplication(data.title))
            {
                Log.TraceMsg("GetApplicationType: Found Hosted application Titile={0}", data.title);
                appType = ApplicationType.Hosted;
            }
            else if (IsAppVApplication(data))
            {
                Log.TraceMsg("GetApplicationType: Found App-V application Titile={0}", data.title);
                appType = ApplicationType.AppV;
            }

            Log.TraceMsg("GetApplicationType() Returning appType={0}", appType);
            return appType;
        }

        /// <summary>
        /// Private instance of this class.
        /// </summary>
        private static SessionObject _instance = new SessionObject();

        /// <summary>
        /// This object's synchronization object
        /// </summary>
        private object syncObj = new object();

        /// <summary>
        /// List of titles to filter from process list.
        /// </summary>
        private List<string> filters = new List<string> { "Windows Task Manager" };

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionObject"/> class.
        /// </summary>
        public SessionObject()
        {
            this.runningTasks = new List<ApplicationData>();
            this.runningProcesses = new List<ProcessData>();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SessionObject"/> class.
        /// </summary>
        ~SessionObject()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Releases the resources held by this object.
        /// </summary>
        /// <param name="disposing">true when called from Dispose; false when called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Managed lists are cleared only on an explicit Dispose call, not from the finalizer,
            // because other managed objects may already have been finalized by then.
            if (disposing)
            {
                this.runningTasks.Clear();
            }
        }

        /// <summary>
        /// Releases the resources held by this object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets public static property that returns a single instance of this class (singleton implementation).  
        /// When accessed sets time when last accessed.
        /// </summary>
        /// <value>.</value>
        /// <returns>this class.</returns>
        public static SessionObject Instance
        {
            get
            {
                // This is that a workround of the defect related to
                // "ExeCOMServer terminates due to inactivity while a session is active and then deny all requests from Universal Watcher"
                ExeCOMServer.Instance.ResetIdleTimer();
                return _instance;
            }
        }
        
        /// <summary>
        /// Check if the window has an Alt+Tab entry.
        /// Follows the exact steps mentioned in MSDN "Window Features".
        /// </summary>
        /// <param name="windowHandle">The handle of the window to query for.</param>
        /// <returns>True if the window is an alt-tab window, false if not.</returns>
        private static bool IsAltTabWindow(IntPtr windowHandle)
        {
            // http://msdn.microsoft.com/en-us/library/windows/desktop/ms633515(v=vs.85).aspx
            // Step 0 setup
            TitleBarInfo ti = default(TitleBarInfo);
            // Step 2 starts hwndWalk at IntPtr.Zero so the loop runs at least once; it stops when
            // GetLastActivePopup returns the same window it was given, or when the popup it
            // returns is visible.
            IntPtr hwndTry, hwndWalk = IntPtr.Zero;

            // Step 1: Visible top-level window
            if (!(NativeMethods.IsWindowVisible(windowHandle) && NativeMethods.IsWindowVisible(windowHandle))
                || NativeMethods.GetParent(windowHandle) != IntPtr.Zero
                || NativeMethods.GetAncestor(windowHandle, GetAncestorOption.GA_PARENT) != NativeMethods.GetDesktopWindow())
            {
                return false;
            }

            // Step 2: Walk the last active popups starting at the root owner
            hwndTry = NativeMethods.GetAncestor(windowHandle, GetAncestorOption.GA_ROOTOWNER);
            while (hwndTry != hwndWalk)
            {
                hwndWalk = hwndTry;
                hwndTry = NativeMethods.GetLastActivePopup(hwndWalk);
                if (NativeMethods.IsWindowVisible(hwndTry))
                {
                    break;
                }
            }

            // Only the window that the popup walk lands on counts as the Alt+Tab entry. An owned
            // popup that is hidden behind its visible owner is rejected here.
            if (hwndWalk != windowHandle)
            {
                return false;
            }

            // Step 3: Invisible title bar
            NativeMethods.GetTitleBarInfo(windowHandle, ref ti);
            // Only the first element of windowState is tested, and that element describes the
            // title bar as a whole.
            if ((ti.windowState[0] & (int)TitleBar.STATE_SYSTEM_INVISIBLE) != 0)
            {
                return false;
            }

            // Step 4: Extended window styles
            long exStyle = NativeMethods.GetWindowLong(windowHandle, NativeMethods.GWL_EXSTYLE);
            // Tool windows never appear in Alt+Tab, even when they pass every other step.
            if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0)
            {
                return false;
            }

            return true;
        }
    }
}
