/*
 * Starts the indicator for the session of a process whose ID is given as the first argument: it
 * copies that process's session into sessionID, waits until the notification-area tray exists,
 * sets the UI culture from the session user's locale and then runs GfxStatusIndicatorForm. Other
 * classes read the static sessionID, so it must be set before the form starts.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Obrotro.Diagnostics;
using Obrotro.Ica;
using GfxStatusIndicator.CdfModules;
using Microsoft.Win32;

namespace GfxStatusIndicator
{
    static class Program
    {
        /// <summary>
        /// Stays 0 until Main copies the target process's session, and Main exits if it is still 0
        /// afterwards.
        /// </summary>
        public static Int32 sessionID = 0;
        private static CCtxExceptionHandlerLibrary galretiaEHLib = null;
        public static Process ctxgfxProcess;

        [STAThread]
        static void Main(string[] args)
        {
           int ctxgfxPID;
           // Main expects at least one argument; a first argument of one character or fewer skips
           // startup entirely.
           if(args[0].Length > 1)
           {
                ctxgfxPID = Int32.Parse(args[0]);
               ctxgfxProcess = Process.GetProcessById(ctxgfxPID);
               sessionID = ctxgfxProcess.SessionId;
                // Enable exception handler
                galretiaEHLib = new CCtxExceptionHandlerLibrary();
                if (sessionID == 0)
                {
                    GfxStatusIndicatorTracer.Cdf.TraceErr("Failed to get session ID.");
                    return;
                }
                EnableDisconnectEvent();
                IntPtr trayHandle = IntPtr.Zero;
                NotifyArea notifyArea = new NotifyArea();
                trayHandle = notifyArea.GetNotifyAreaTrayHandle();
                // Polls every 2000 ms with no upper limit until the tray handle is non-zero.
                while (trayHandle == IntPtr.Zero)
                {
                    GfxStatusIndicatorTracer.Cdf.TraceMsg("Sleeping for 5seconds. Waiting for notification area handle");
                    Thread.Sleep(2000);
                    trayHandle = notifyArea.GetNotifyAreaTrayHandle();
                }
                string preferredLanguage = GetUserPreferredLanguage();
                if (preferredLanguage == null)
                {
                    GfxStatusIndicatorTracer.Cdf.TraceErr("Failed to get Preferred language string. Setting to en-US");
                    preferredLanguage = "en-US"; // Set language to english incase for some reason regstry is corrupt; back to default language
                }
                try
                {
                    // Passing false ignores user overrides of the culture's settings; an unknown
                    // name is traced and the culture is left as it was.
                    CultureInfo.CurrentUICulture = new CultureInfo(preferredLanguage, false); // to force tool to run in english on non supported local machine language OS
                }
                catch (CultureNotFoundException e1)
                {
                    GfxStatusIndicatorTracer.Cdf.TraceErr(e1.Message, e1.StackTrace);
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new GfxStatusIndicatorForm());

            }
        }

        private static void EnableDisconnectEvent()
        {
            // logic for stopping tool from loading even when ICA is about to disconnect
            EventWaitHandle myEvent = null;
            // The "Global\" prefix puts the name in the kernel namespace shared by all sessions;
            // for session 3 the name ends in "_3".
            string eventName = string.Format(@"Global\CTX_PICA_STOP_LLINDICATOR_{0}", sessionID);
            try
            {
                GfxStatusIndicatorTracer.Cdf.TraceMsg("String content from CTX_PICA_STOP is {0}", eventName);
                // The handle is closed right after opening; if the event does not exist,
                // OpenExisting throws and the exception is only traced, so startup continues
                // either way.
                myEvent = EventWaitHandle.OpenExisting(eventName);
                myEvent.Close();
            }
            catch (Exception e)
            {
                GfxStatusIndicatorTracer.Cdf.TraceErr(e.Message);
            }
        }
        private static String GetUserPreferredLanguage()
        {
            string preflanguage = null;
            SessionParametersAccessors sessionparameterAccessor = new SessionParametersAccessors(sessionID);
            // Get user Preferred system language setting
            string usersid = sessionparameterAccessor.UserSid.ToString();
            // Read under HKEY_USERS; if the subkey is missing, OpenSubKey gives null, GetValue
            // then throws, and the method returns null so Main falls back to en-US.
            string key = usersid + @"\Control Panel\International\";
            RegistryKey usersHive = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            try
            {
                RegistryKey internationalKey = usersHive.OpenSubKey(key);
                preflanguage = (string)internationalKey.GetValue("LocaleName");
            }
            catch (Exception e1)
            {
                GfxStatusIndicatorTracer.Cdf.TraceErr(e1.Message);
            }
             return preflanguage;
        }
    }
}
