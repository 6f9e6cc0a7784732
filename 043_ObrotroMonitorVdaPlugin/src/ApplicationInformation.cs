using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// One entry per process id in the map built by EnumerateApplications.
    /// </summary>
    public class RunningApplication
    {
        public string Title { get; set; } //application title

        public IntPtr WindowHandle { get; set; } // application window handle

        public bool Status { get; set; } //application status

        public int ProcessId { get; set; } //application process identifier

        public AppType ApplicationType { get; set; } //application type(Application or Desktop)
    }

    /// <summary>
    /// Class to retrieve information about the different applications running on the machine. It creates a dictionary of RunningApplication object.
    /// </summary>
    public class ApplicationInformation
    {
        /// <summary>
        /// Returns the session interface pointer for the corresponding session id.
        /// </summary>
        /// <param name="windowsSessionId">Window Session Identifier</param>
        /// <returns>Returns the session interface pointer</returns>
        private static ISessionObject GetSessionObject(uint windowsSessionId)
        {
            //These 3 parameters are required for calling BindToMoniker COM Method
            Guid guidIClassFactory = new Guid("00000000-0000-0000-C000-000000000046");
            // Formatted with the session id and the class id to give a session moniker that binds
            // to the class factory in that session.
            string displayName = "Session:{0}!clsid:{1}";
            string CLSID = "{7208BD48-B348-4A35-B870-EAD2CDF1670B}";
            IntPtr ppvObject;

            // The interface id passed to CreateInstance is the IUnknown id, so the returned
            // pointer is wrapped with GetObjectForIUnknown below.
            var hresult = ((IClassFactory)Marshal.BindToMoniker(String.Format(CultureInfo.InvariantCulture, displayName, windowsSessionId, CLSID))).CreateInstance(IntPtr.Zero, ref guidIClassFactory, out ppvObject);

            // A failure is only logged; execution still continues and wraps ppvObject.
            if (hresult != 0)
            {
                PluginLog.TraceErr("GetSessionObject failed with error:{0}", hresult);
            }

            //This interface gives the list of all applications running in the particular session
            var sessionObject = (ISessionObject)Marshal.GetObjectForIUnknown(ppvObject);
            Marshal.Release(ppvObject);
            return sessionObject;
        }

        /// <summary>
        /// Enumerates the applications inside an active user session of the VDA
        /// </summary>
        /// <returns>Returns a list of running applications</returns>
        public static Dictionary<uint, RunningApplication> EnumerateApplications()
        {
            // Keyed by process id; the first session that reports a process wins.
            Dictionary<uint, RunningApplication> processIdtoAppsMapping = new Dictionary<uint, RunningApplication>();

            ApplicationData[] appsArray = null;

            IntPtr ppSessionInfo = IntPtr.Zero;
            Int32 sessionCount = 0;

            //Get the list of the sessions running on the VDA
            try
            {
                // Level 0 and version 1 are the values this call requires; the buffer it returns
                // is freed in finally.
                var retValue = NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref ppSessionInfo, ref sessionCount);

                //The function return 0 if it fails
                if (retValue != 0)
                {
                    // Entries are laid out back to back, so the pointer advances by one struct
                    // size each iteration.
                    int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    IntPtr current = ppSessionInfo;

                    for (int i = 0; i < sessionCount; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));

                        // Session 0 and sessions that are not active are skipped because they hold
                        // no interactive user applications.
                        if (si.SessionID != 0 && si.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            try
                            {
                                // A COM or argument failure in one session is caught below so the
                                // other sessions are still enumerated.
                                appsArray = GetSessionObject(si.SessionID).GetApplicationData();

                                if (appsArray.Length > 0)
                                {
                                    foreach (var entry in appsArray)
                                    {
                                        RunningApplication rApp = new RunningApplication();
                                        rApp.Title = entry.title;
                                        rApp.WindowHandle = (IntPtr)entry.windowHandle;
                                        rApp.Status = entry.status;
                                        rApp.ProcessId = entry.processId;
                                        rApp.ApplicationType = (AppType)entry.type;

                                        //Win32 Logon process can spawn multiple processes accessible from the different sessions. Only add the process from the first session id, even though the process id is being spawned for multiple windows session ids
                                        if (!processIdtoAppsMapping.ContainsKey((uint)rApp.ProcessId))
                                        {
                                            processIdtoAppsMapping.Add((uint)rApp.ProcessId, rApp);
                                        }
                                    }
                                }
                            }
                            catch (COMException ce)
                            {
                                PluginLog.TraceErr(String.Format(CultureInfo.InvariantCulture, "Ignoring exception!!!!, Session COM API error: {0}\n{1}", ce.Message, ce.StackTrace));
                            }
                            catch (ArgumentException ae)
                            {
                                PluginLog.TraceErr(String.Format(CultureInfo.InvariantCulture, "Ignoring exception!!!!, Windows SessionId={0}, Error={1}\n{2}", si.SessionID, ae.Message, ae.StackTrace));
                            }
                        }
                        
                        // The advance sits outside the if, so skipped sessions still move the
                        // pointer; moving it inside would misread every later entry.
                        current += dataSize;
                    } //for loop
                }
                else
                {
                    PluginLog.TraceErr("WTSEnumerateSessions failed w/err 0x{0}", retValue.ToString("X", CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("exception caught={0} \n{1}", e.Message, e.StackTrace);
            }
            finally
            {
                if (ppSessionInfo != IntPtr.Zero)
                {
                    // Runs even if an exception occurred, so the buffer is never leaked.
                    NativeMethods.WTSFreeMemory(ppSessionInfo);
                }
            }
            // An empty map means no active sessions were found or enumeration failed; failures are
            // only logged.
            return processIdtoAppsMapping;
        }
    }
}
