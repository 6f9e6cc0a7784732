/*
 * Ends the installer session. Depending on the user's metrics preference, it then launches a
 * separate uploader process, passing -optout when the user declined.
 */
using System;
using System.IO;

namespace Obrotro.MetaInstaller.Analytics
{
    public abstract class SessionHandle
    {
        public static void Close(InstallResult result)
        {
            Session.Controller.Close(result);
        }

        internal static void SaveUserPreferencesAndUpload()
        {
            try
            {
                // An explicit choice wins: yes stores 1 in the registry and uploads, while no runs
                // the uploader with -optout. With no choice made, an earlier registry value of 1
                // triggers a normal upload. All exceptions are swallowed.
                if (InstallationEnvironment.UserPrefs.SendExperienceMetrics.HasValue)
                {
                    if (InstallationEnvironment.UserPrefs.SendExperienceMetrics.Value)
                    {
                        RegSettings.SetSendExperienceMetrics(1);
                        RunUploader();
                    }
                    else
                    {
                        RunUploader("-optout");
                    }
                }
                else if (RegSettings.GetSendExperienceMetrics() == 1)
                {
                    RegSettings.SetSendExperienceMetrics(1);
                    RunUploader();
                }
            }
            catch (Exception)
            {

            }
        }

        internal static void RunUploader(string parameters = "")
        {
            var fileinfo = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (fileinfo.Directory == null)
                return;

            var exe = System.IO.Path.Combine(fileinfo.Directory.FullName, "AnalyticsUploader.exe");
            if (!System.IO.File.Exists(exe))
            {
                // The fallback path is the install directory joined with the product's installer
                // subfolder.
                exe = System.IO.Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory + "\\" + InstallationEnvironment.Manager.ProductName.MetaInstallerInstallationDirectory, "AnalyticsUploader.exe");
            }

            CoreUtilities.RunProcessAsync(exe, parameters);

            // Outside quiet mode, the caller is held for five seconds after the process starts.
            if (InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet)
            {
                System.Threading.Thread.Sleep(5000);
            }
        }
    }
}
