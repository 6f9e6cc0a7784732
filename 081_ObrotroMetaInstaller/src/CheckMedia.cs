using System;
using Obrotro.MetaInstaller;
using System.Windows.Threading;
using System.Globalization;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using System.Management.Automation;
using Obrotro.MetaInstaller.Analytics;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Helper class to check that media has been detected, and to prompt if it has not.
    /// </summary>
    public static class CheckMedia
    {
        /// <summary>
        /// Result of the search for media
        /// </summary>
        private static bool _foundMedia = false;

        /// <summary>
        /// Mutex used to prevent installmedia autorun from being launched when we open folders in explorer to show the user locations
        /// </summary>
        private const string AutoRunMetaInstallerMutex = @"Global\Obrotro MetaFrame Install";

        /// <summary>
        /// Signalling event to serialize the search for media.
        /// </summary>
        static readonly ManualResetEvent FinishedSearch = new ManualResetEvent(false);

        /// <summary>
        /// Method to optionally prompt to check for media. Not intended to be used directly - use CheckAndPromptForMedia instead.
        /// </summary>
        /// <param name="data">Media Type argument supplied as an object (we do this because this method is required to exactly match the delegate signature of ParameterizedThreadStart).</param>
        /// <remarks>
        /// We need to specify STAThread as Vista-compliant file-dialog boxes (without context menus) use OLE, which must be initialized in an STA thread.  
        /// This method runs on the UI thread and causes operation to wait until it is finished.  Marked private as it is intended to be run 
        /// exclusively from OleSafeThread.
        /// Invokes FinishedSearch to allow CheckAndPromptForMedia to complete.
        /// Prompts the user for the location of the installation media if not found. Will exit the program if cancelled by the user.
        /// </remarks>
        [STAThread]
        private static void OleSafeThread(Object data)
        {
            // A null or non-MediaType argument yields null, which VerifyCDRoot receives as "any
            // media type".
            MediaType? mediaType = data as MediaType?;
            bool success = true;
            MethodBase thisMethod = MethodBase.GetCurrentMethod();
            // Starts from the currently known root; the loop may replace it with the user's
            // choice.
            string installMediaPath = InstallationEnvironment.CDRoot;
            try
            {
                OpenFolderDialog folderDialog = new OpenFolderDialog();
                // VerifyCDRoot may adjust installMediaPath through ref, so each pass checks the
                // latest candidate.
                while (!InstallationEnvironment.VerifyCDRoot(ref installMediaPath, mediaType))
                {
                    // Without the full UI nobody can answer a dialog, so a missing media folder
                    // ends the search as a failure.
                    if (InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Normal)
                    {
                        Log.TraceMsg("{0}: Install media not found at '{1}'. Exiting.", thisMethod.Name, installMediaPath);
                        _foundMedia = false;
                        // The flag is written before Set so the waiting thread never reads a
                        // result left over from an earlier search.
                        FinishedSearch.Set(); // we've got to set _foundMedia or it gets serially reused
                        return;
                    }
                    else
                    {
                        Log.TraceErr("Failed to find instalation media at " + installMediaPath);

                        folderDialog.SelectedPath = installMediaPath;

                        // UNC automatically gives us the top level, but we need to explicitly specify the drive root. If not specified, 
                        // the default is specified by the application - in this text it is the current directory which in VS2008 debugging that breaks consideraby.
                        if (':' == installMediaPath[1])
                        {
                            // For "D:\setup" this keeps "D:\", opening the dialog at the drive
                            // root.
                            folderDialog.SelectedPath = installMediaPath.Substring(0, 3);
                        }

                        // NOTE: Do not set folderDialog.DefaultDirectory. It will force use of the old-style file explorer dialog box, which
                        // because it requires a standard STA holds the process-level OLE lock continuously for its duration and causes all other
                        // network operations (such as NSH browsing to WinRm conections) to hang. Instead we navigate like a Windows 7 file selection 
                        // dialog box.

                        // Filter the directory selection to root the user at the *parent* folder of what we're looking for (to allow then to see what they're looking
                        // for), since this is the end point in the hierarchy expected (if the last component of the fixed position folder is renamed it will fail)
                        folderDialog.Title = string.Format(CultureInfo.CurrentCulture, Properties.Resources.CheckMedia_OpenMedia,
                            MetaInstallerApplication.ApplicationName);
                        // Any result other than Ok counts as a cancel and ends the search with no
                        // media.
                        if (CommonFileDialogResult.Ok != folderDialog.ShowDialog())
                        {
                            Log.TraceMsg("{0}: Install media not found at '{1}'. User cancelled search. Exiting.", thisMethod.Name, installMediaPath);
                            _foundMedia = false;
                            FinishedSearch.Set(); // we've got to set _foundMedia or it gets serially reused
                            return;
                        }
                        else
                        {
                            // Only copy back result if it is to a new location, or to the drive root when the media is there - this will retain a computed default folder in the case that InstallationEnvironment.InstallRoot was used
                            string selectedPath = folderDialog.SelectedPath;
                            if (installMediaPath.Substring(0, 3) != selectedPath || InstallationEnvironment.VerifyCDRoot(ref selectedPath, mediaType))
                                installMediaPath = selectedPath;
                            // Iterate and check for the presens of the marker file
                        }
                    }
                }
                // Only reached once verification succeeds, so CDRoot is only updated to a verified
                // location.
                InstallationEnvironment.CDRoot = installMediaPath;
            }
            catch (Exception e)
            {
                Log.TraceErr("{0}: Error whilst checking for media. {1}", thisMethod.Name, e.Message);
                // Any exception, including one from the dialog, is reported as media not found
                // rather than rethrown.
                success = false;
            }

            _foundMedia = success;
            // Released on every path so that a caller blocked on FinishedSearch always resumes.
            FinishedSearch.Set(); // signal the calling thread to resume
        }

        /// <summary>
        /// Method to optionally prompt to check for media irrespective of media type.
        /// </summary>
        /// <remarks>
        /// Needs to only ever be run on the main UI thread, and always finishes on that thread
        /// if prompting is required (the currently executing code has to see installMediaPath in the same STA thread as 
        /// OleSafeThread executes for folderDialog.
        /// </remarks>
        /// <returns>true if media was found, or user had a change of mind. false if cancelled or errors occurred.</returns>
        public static bool CheckAndPromptForMedia()
        {
            // Null means no particular media type is required.
            return CheckAndPromptForMedia(null);
        }

        /// <summary>
        /// Method to optionally prompt to check for media of a specified type.
        /// </summary>
        /// <remarks>
        /// Needs to only ever be run on the main UI thread, and always finishes on that thread
        /// if prompting is required (the currently executing code has to see installMediaPath in the same STA thread as 
        /// OleSafeThread executes for folderDialog).
        /// However for a quick success out we may have obtained one of our objects from a different thread context to which
        /// the caller is trying to use it, so we must marshal it back to the caller's UI thread.
        /// </remarks>
        /// <returns>true if media was found, or user had a change of mind. false if cancelled or errors occurred.</returns>
        public static bool CheckAndPromptForMedia(MediaType? mediaType)
        {
            MethodBase thisMethod = MethodBase.GetCurrentMethod();

            bool result;
            Mutex autoRunMutex = null;
            try
            {
                // The named global mutex is held for the whole search so that opening folders does
                // not start the media's autorun installer.
                autoRunMutex = new Mutex(true, AutoRunMetaInstallerMutex, out result);
            }
            catch (Exception e)
            {
                // Failing to get the mutex is only logged; the media search still runs.
                Log.TraceErr("{0}: Unable to obtain mutex to suppress AutoRun. {1}", thisMethod.Name, e.Message);
            }
            try
            {
                MetaInstallerApplication.HideSplashScreen();

                // Look for the media on our current thread, particularly if we're responding to
                // a thread marshalling from another thread
                // The UI thread's dispatcher, kept at start-up of the full UI; without one (a quiet
                // run) the calling thread's own, so the search runs inline.
                Dispatcher dispatcher = Obrotro.Console.CommonControls.CommonControlsInitialization.Dispatcher ?? Dispatcher.CurrentDispatcher;
                if (dispatcher.CheckAccess())
                {
                    OleSafeThread(mediaType);
                }
                else
                {
                    // ensure we are signalled upon completion
                    FinishedSearch.Reset();

                    // Signal the main UI thread to complete the work - generate an anonymous delegate here to give us flexibility to evolve the
                    // the flow, as it avoids including any hard-coded dependency on the target method 
                    // (ie. transferring the context to some object dependent implementation) into the source blade.
                    // Every caller has to handle marshalling themselves anyway
                    Action originatorThreadAction = () => OleSafeThread(mediaType);
                    // Invoke blocks until the delegate returns; the wait below also covers a
                    // search that signals after that.
                    dispatcher.Invoke((Delegate)originatorThreadAction);

                    FinishedSearch.WaitOne(); // and wait until the media search is done
                }
            }
            finally
            {
                // The mutex is released and closed whether the search succeeded, failed or threw.
                if (autoRunMutex != null)
                {
                    try
                    {
                        autoRunMutex.ReleaseMutex();
                        autoRunMutex.Close();
                        autoRunMutex = null;
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("{0}: Unable to release AutoRun suppression mutex. {1}", thisMethod.Name, e.Message);
                    }
                }
            }
            // The shared static flag is read after the search finishes, so concurrent callers
            // would see each other's results.
            return _foundMedia;
        }
    } // class CheckMedia
} // namespace Obrotro.MetaInstaller
