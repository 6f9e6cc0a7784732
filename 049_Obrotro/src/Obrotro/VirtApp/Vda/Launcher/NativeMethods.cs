/*
 * Wraps the Windows calls the launcher makes: a task dialog for errors, and special folder paths
 * through the PowerShellManager helper. It also finds the user SID of a process by opening the
 * process's access token.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>The launcher's Windows calls: its error dialog, special folders and a process's user.</summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The access rights requested for the process and for its token; both only query.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 0x1000;
        private const int TokenQuery = 0x0008;

        public static string GetSystemPath(int csidl)
        {
            // The caller's CSIDL number is cast, unchecked, to SpecialFolderCSIDL.
            return Studio.PowerShellManager.NativeMethods.GetSystemPath((SpecialFolderCSIDL)csidl);
        }

        /// <summary>Shows the error in a task dialog with an OK button and an error icon.</summary>
        public static void ShowErrorDialog(string title, string mainInstruction, string content)
        {
            int pressed;
            // pressed is needed by the signature but is not read, since OK is the only button.
            TaskDialog(IntPtr.Zero, IntPtr.Zero, title, mainInstruction, content, (int)TaskDialogCommonButtonFlags.Ok, new IntPtr(-2), out pressed);
        }

        /// <summary>The SID of the user that runs a process.</summary>
        public static void ExGetProcessInfoByProcessId(int processId, out string userSid)
        {
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, processId), token;
            // Either failure throws with the last Win32 error, which is read before any other call
            // can overwrite it.
            if (process == IntPtr.Zero || !OpenProcessToken(process, TokenQuery, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // identity.User is the token's user SID, and Value gives its string form, for
                // example S-1-5-18.
                using (var identity = new WindowsIdentity(token))
                    userSid = identity.User.Value;
            }
            finally
            {
                CloseHandle(token);
                CloseHandle(process);
            }
        }

        [DllImport("comctl32.dll", CharSet = CharSet.Unicode)]
        private static extern int TaskDialog(IntPtr parent, IntPtr instance, string title, string mainInstruction, string content, int buttons, IntPtr icon, out int button);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
