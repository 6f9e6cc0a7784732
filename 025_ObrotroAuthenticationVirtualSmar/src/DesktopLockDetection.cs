/*
 * Watches Windows session lock, unlock, remote connect and remote disconnect events and reports
 * them through a callback; it can also disconnect a session through a library loaded at run time.
 * Start stores the callback and runs a background STA thread that creates a message window,
 * registers it for session notifications from all sessions, and pumps messages until Stop calls
 * Application.Exit. WinProc drops a notification that repeats the previous event code and session
 * id, then maps the four known codes to SessionEvent values. DisconnectSession does not use the
 * event thread: it finds install locations in the registry, loads the first wfapi library found
 * under them, calls its WFDisconnectSession export and unloads it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Interop;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Microsoft.Win32;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class DesktopLockDetection
    {
        /// <summary>
        /// These are the wParam codes carried by WM_WTSSESSION_CHANGE; its lParam carries the
        /// session id.
        /// </summary>
        public const int WM_WTSSESSION_CHANGE = 0x2B1;  // 689
        public const int WTS_SESSION_UNLOCK = 0x8;      // 8
        public const int WTS_SESSION_LOCK = 0x7;        // 7
        public const int WTS_REMOTE_CONNECT = 0x3;      // 3
        public const int WTS_REMOTE_DISCONNECT = 0x4;   // 4

        /// <summary>
        /// These are flags for WTSRegisterSessionNotification. Only the all-sessions flag is used,
        /// so events from other sessions also reach the callback, each with its own session id.
        /// </summary>
        public const int NOTIFY_FOR_THIS_SESSION = 0;
        public const int NOTIFY_FOR_ALL_SESSIONS = 1;

        private SessionChangeDelegate _callback;

        /// <summary>
        /// These fields are static, so the duplicate filter is shared by every instance and
        /// survives Stop and Start. Both start at 0.
        /// </summary>
        private static int _previousMessageParam;
        private static int _previousSessionId;
        /// <summary>
        /// Relative paths are tried in this order under each install location: Wfapi64.dll before
        /// Wfapi.dll, and System32 before ICAService.
        /// </summary>
        private readonly string[] _wfapiPaths = { @"\System32\Wfapi64.dll", @"\ICAService\Wfapi64.dll", @"\System32\Wfapi.dll", @"\ICAService\Wfapi.dll" };
        
        [DllImport("kernel32", SetLastError = true)]
        internal static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, int dwFlags);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSRegisterSessionNotification(IntPtr windows, int flags);

        // ReSharper disable once InconsistentNaming
        private const string InstallHiveLocation = @"Software\Obrotro\Install";
        // ReSharper disable once InconsistentNaming
        private const string InstallHiveLocation32 = @"Software\Wow6432Node\Obrotro\Install";
        // ReSharper disable once InconsistentNaming
        private const string InstallValue = "Location";
        /// <summary>
        /// The signature matches the native export for marshaling. By default, platform invoke
        /// marshals the bool parameter as a 4-byte Win32 BOOL.
        /// </summary>
        internal delegate int WFDisconnectSessionDelegate(int hServer, int SessionId, bool bWait);

        public enum SessionEvent
        {
            Unlock,
            Lock,
            Connect,
            Disconnect
        }

        public delegate void SessionChangeDelegate(int sessionId, SessionEvent sessionEvent);

        /// <summary>
        /// Runs on the event thread. Example: two locks in a row on session 2 deliver one Lock,
        /// while lock, unlock, lock on session 2 delivers all three. Codes other than the four
        /// known ones still update the filter but raise no callback. Callback exceptions are caught
        /// and traced so they do not escape into message dispatch.
        /// </summary>
        private IntPtr WinProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (message == WM_WTSSESSION_CHANGE)
                {
                    var messageParam = wParam.ToInt32();
                    if (messageParam != _previousMessageParam || lParam.ToInt32() != _previousSessionId)
                    {
                        _previousMessageParam = messageParam;
                        _previousSessionId = lParam.ToInt32();
                        Logging.TraceInformation("DesktopLockDetection::WinProc() received WM_WTSSESSION_CHANGE messageParam {0}", messageParam);
                        var sessionId = lParam.ToInt32();
                        switch (messageParam)
                        {
                            case WTS_SESSION_UNLOCK:
                                _callback(sessionId, SessionEvent.Unlock);
                                break;

                            case WTS_REMOTE_CONNECT:
                                _callback(sessionId, SessionEvent.Connect);
                                break;

                            case WTS_SESSION_LOCK:
                                _callback(sessionId, SessionEvent.Lock);
                                break;

                            case WTS_REMOTE_DISCONNECT:
                                _callback(sessionId, SessionEvent.Disconnect);
                                break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.TraceError("DesktopLockDetection::WinProc() exception [{0}{1}]", exception.Message, exception.StackTrace);
            }

            // Leaving handled false lets default window processing still run for every message,
            // session change messages included.
            handled = false;
            return IntPtr.Zero;
        }

        private void WindowEventLoop()
        {
            // This thread will exit when Application.Exit() is called from Stop() below
            // or on a windows message WM_QUIT
            try
            {
                Logging.TraceInformation("DesktopLockDetection::WindowEventLoop() registering for session events");
                // The hook is attached through the parameters, so it is in place as soon as the
                // window exists and before the registration below.
                var parameters = new HwndSourceParameters("Obrotro.Authentication.VirtualSmartcard.Agent") {HwndSourceHook = WinProc, WindowStyle = 0x800000 /*WS_BORDER*/};
                var source = new HwndSource(parameters);

                // Add hook to register for session change events.
                WTSRegisterSessionNotification(source.Handle, NOTIFY_FOR_ALL_SESSIONS);

                // Blocks here pumping messages, which is how WM_WTSSESSION_CHANGE reaches WinProc.
                Application.Run();

                Logging.TraceInformation("DesktopLockDetection::WindowEventLoop() exiting");
            }
            catch (Exception exception)
            {
                Logging.TraceError("DesktopLockDetection::WindowEventLoop() exception [{0}{1}]", exception.Message, exception.StackTrace);
            }
        }

        /// <summary>
        /// The callback is set before the thread starts, so WinProc cannot run with it unset.
        /// </summary>
        public void Start(SessionChangeDelegate callback)
        {
            _callback = callback;

            // On a service we need to pump the window proc manually
            var thread = new System.Threading.Thread(WindowEventLoop)
            {
                IsBackground = true
            };
            // HwndSource must be created on an STA thread. Marking the thread as background keeps
            // it from holding the process open.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }

        public void Stop()
        {
            // Application.Exit tells every Application.Run message loop to end, including the one
            // on the event thread.
            Application.Exit(); //This will kick us out of Application.Run...
        }

        /// <summary>
        /// Returns true only if WFDisconnectSession returns nonzero. Any failure to find the library or
        /// the function gives false.
        /// </summary>
        public bool DisconnectSession(int sessionId)
        {
            // Declared outside the try so the finally can free whichever library was loaded, even
            // when a later step returns early or throws.
            var wfapi = IntPtr.Zero;

            Logging.TraceInformation("DesktopLockDetection::DisconnectSession called [SessionId: {0}]", sessionId);
            try
            {
                // LoadLibrary and GetProcAddress are platform invokes and so run very early.
                // This can lead to library not found exceptions at boot time, so better to do this from within a try block
                string wfapipath32 = null;
                string wfapiPath64 = null;

                // Registry failures are swallowed and leave the path null. With both paths null,
                // no library is tried and the method returns false.
                try
                {
                    using (var localMachine = Registry.LocalMachine.OpenSubKey(InstallHiveLocation))
                    {
                        if (localMachine != null)
                        {
                            wfapiPath64 = (string) localMachine.GetValue(InstallValue);
                        }
                    }

                    using (var localMachine = Registry.LocalMachine.OpenSubKey(InstallHiveLocation32))
                    {
                        if (localMachine != null)
                        {
                            wfapipath32 = (string) localMachine.GetValue(InstallValue);
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                // For each relative path, the 64-bit install root is tried before the 32-bit one,
                // and the first load that succeeds stops the search. Example: with both roots set
                // and only the second path present, two loads fail before the third call succeeds.
                foreach (var wfapipath in _wfapiPaths)
                {
                    // 64 bit machines
                    if (wfapiPath64 != null)
                    {
                        // The path is built by plain concatenation, so a location L gives
                        // L\System32\Wfapi64.dll for the first relative path.
                        wfapi = LoadLibraryEx(wfapiPath64 + wfapipath, IntPtr.Zero, 0);
                        if (wfapi != IntPtr.Zero)
                            break;
                    }

                    // 32 bit machines
                    if (wfapipath32 != null)
                    {
                        wfapi = LoadLibraryEx(wfapipath32 + wfapipath, IntPtr.Zero, 0);
                        if (wfapi != IntPtr.Zero)
                            break;
                    }
                }

                if (wfapi == IntPtr.Zero)
                {
                    Logging.TraceError("DesktopLockDetection::DisconnectSession Could not find wfapi.dll");
                    return false;
                }

                var proc = GetProcAddress(wfapi, "WFDisconnectSession");
                if (proc == IntPtr.Zero)
                {
                    Logging.TraceError("DesktopLockDetection::DisconnectSession Could not find wfapi.dll::WFDisconnectSession");
                    return false;
                }

                var wfDisconnectSession = (WFDisconnectSessionDelegate)Marshal.GetDelegateForFunctionPointer(proc, typeof(WFDisconnectSessionDelegate));
                var res = wfDisconnectSession(0 /*WF_CURRENT_SERVER_HANDLE */, sessionId, false);
                Logging.TraceInformation("DesktopLockDetection::DisconnectSession WFDisconnectSessionCall returned {0}", res);

                return res != 0;
            }
            finally
            {
                if (wfapi != IntPtr.Zero)
                {
                    // The library is unloaded on every path once it has been loaded. The delegate
                    // built from it is only called before this point and must not be kept past
                    // this method.
                    FreeLibrary(wfapi);
                }
            }
        }
    }
}
