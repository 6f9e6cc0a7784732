using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Launcher helper methods.
    /// </summary>
    public static class Launcher
    {
        /// <summary>
        /// Launches the app.
        /// </summary>
        /// <param name="application">The application.</param>
        public static void LaunchApp(string application)
        {
            // A null parent form means nothing is closed after the launch.
            Launcher.LaunchApp(application, null);
        }

        /// <summary>
        /// Launches the app.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentForm">The parent form.</param>
        public static void LaunchApp(string application, Form parentForm)
        {
            // An empty argument string is passed rather than null.
            Launcher.LaunchApp(application, string.Empty, parentForm);
        }

        /// <summary>
        /// Launches the app.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="args">The args.</param>
        /// <param name="parentForm">The parent form.</param>
        public static void LaunchApp(string application, string args, Form parentForm)
        {
            // With no style given, the window is shown normally.
            Launcher.LaunchApp(application, args, parentForm, ProcessWindowStyle.Normal);
        }

        /// <summary>
        /// Launches the app.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="args">The args.</param>
        /// <param name="parentForm">The parent form.</param>
        /// <param name="style">The style.</param>
        public static void LaunchApp(string application, string args, Form parentForm, ProcessWindowStyle style)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.Arguments = args;
            startInfo.WindowStyle = style;
            startInfo.FileName = application;

            Log.TraceMsg("Launching {0}", application);
            try
            {
                // Launch failures are logged and swallowed, so callers cannot tell whether the
                // process started. Other exception types, such as a null or empty file name, still
                // propagate and skip the form close below.
                Process.Start(startInfo);
            }
            catch (InvalidOperationException ioe)
            {
                Log.TraceErr("Failed to launch {0}", application);
                Log.TraceErr(ioe.Source);
                Log.TraceErr(ioe.StackTrace);
            }
            catch (System.ComponentModel.Win32Exception e32)
            {
                Log.TraceErr("Failed to launch {0}", application);
                Log.TraceErr(e32.Source);
                Log.TraceErr(e32.StackTrace);
            }

            // The parent form is closed whether or not the launch succeeded, since both catch
            // blocks fall through to here.
            if (parentForm != null)
            {
                parentForm.Close();
            }
        }
    }
}
