namespace Obrotro.MetaInstaller
{
    using System;
    using Obrotro.MetaInstaller.Analytics;
    using Obrotro.MetaInstaller.Exceptions;

    /// <summary>
    /// Repository for state information to be shared across all installable components.
    /// </summary>
    public class InstallationContext
    {
        /// <summary>
        /// One shared no-op UI serves every context, so UI is never null even before a real UI is
        /// attached or after null is assigned.
        /// </summary>
        private static DummyUI dummyUI = new DummyUI();

        private IInstallationUI installationUI = null;

        /// <summary>
        /// While true, RecordRebootEvent drops requests instead of queuing them, so a level asked
        /// for during suspension is lost for good and is not applied on resume.
        /// </summary>
        private bool suspendRebootEvents = false;

        /// <summary>
        /// Gets the current reboot level
        /// </summary>
        public RebootLevel RebootLevel { get; private set; }

        /// <summary>
        /// Gets or sets the installation Analytics event.
        /// </summary>
        public PkgEvent AnalyticsEvent { get; set; }

        /// <summary>
        /// Gets or sets the LastError
        /// </summary>
        public int LastError { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallationContext"/> class.
        /// </summary>
        public InstallationContext()
        {
            // The context starts at NoReboot and RecordRebootEvent can only raise it, so any later
            // request above this starting level wins.
            this.RebootLevel = RebootLevel.NoReboot;
            // Callers may set UI.Error and call UI members without a null check because of this
            // default.
            this.installationUI = InstallationContext.dummyUI;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [install nonfatal error] is recorded.
        /// </summary>
        /// <value><c>true</c> if [install nonfatal error]; otherwise, <c>false</c>.</value>
        public bool InstallNonfatalError { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [install aborted].
        /// </summary>
        /// <value><c>true</c> if [install aborted]; otherwise, <c>false</c>.</value>
        public bool InstallAborted { get; set; }

        /// <summary>
        /// Gets a value indicating whether [install failed].
        /// </summary>
        /// <value><c>true</c> if [install failed]; otherwise, <c>false</c>.</value>
        public bool InstallFailed { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [install failed media].
        /// </summary>
        /// <value><c>true</c> if [install failed media]; otherwise, <c>false</c>.</value>
        public bool InstallFailedMedia { get; private set; }

        /// <summary>
        /// The UI used to render status updates.  Implementations must ensure that this is a nonnull value.
        /// </summary>
        public IInstallationUI UI
        {
            get
            {
                return this.installationUI;
            }

            // Assigning null falls back to the shared dummy UI rather than storing null, which
            // keeps the getter non-null.
            set
            {
                if (value == null)
                {
                    this.installationUI = InstallationContext.dummyUI;
                }
                else
                {
                    this.installationUI = value;
                }
            }
        }

        /// <summary>
        /// Records the reboot event.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="label">The label.</param>
        public void RecordRebootEvent(RebootLevel level, string label)
        {
            // Suspension is a single flag, not a counter: one Resume call from any component
            // re-enables events even if several components asked to suspend.
            if (this.suspendRebootEvents)
            {
                Log.TraceMsg("Ignoring Reboot event on behalf of '{0}' asking for level {1}, because events are suspended", label, level);
                return;
            }

            // Only a strictly higher level is kept, so the reboot level never goes down; an equal
            // or lower request is logged and ignored. This relies on RebootLevel values being
            // ordered by severity.
            if (level > this.RebootLevel)
            {
                Log.TraceMsg("Reboot level increased on behalf of '{0}' from {1} to {2}", label, this.RebootLevel, level);
                this.RebootLevel = level;
            }
            else
            {
                Log.TraceMsg("Ignoring Reboot event on behalf of '{0}', level is already {1} ({2} requested)", label, this.RebootLevel, level);
            }
        }

        /// <summary>
        /// Records the install failure.
        /// </summary>
        /// <param name="error">The error.</param>
        public void RecordInstallFailure(Exception error)
        {
            // Component install exceptions log their full ToString, including the type and stack;
            // other exceptions log only their message.
            string errorMsg = error is ComponentInstallException ? error.ToString() : error.Message;

            Log.TraceErr("Recording installation failure. {0}", errorMsg);
            // Only InstallFailed is set here; InstallFailedMedia, InstallAborted and
            // InstallNonfatalError are separate flags, each set by its own Record method.
            this.InstallFailed = true;
            // Each Record method overwrites UI.Error, so the UI only holds the most recent
            // failure.
            this.UI.Error = error;
        }

        /// <summary>
        /// Records if one of the media packages fails to install, prevents custom packages from also failing on the same line.
        /// </summary>
        /// <param name="error">The error.</param>
        public void RecordInstallFailedMedia(Exception error)
        {
            string errorMsg = error is ComponentInstallException ? error.ToString() : error.Message;

            Log.TraceErr("Recording installation failure. {0}", errorMsg);
            // This sets InstallFailedMedia and leaves InstallFailed false, so callers can tell a
            // media failure from a general one.
            this.InstallFailedMedia = true;
            this.UI.Error = error;
        }

        /// <summary>
        /// Recrods Install Non-fatal Error
        /// </summary>
        /// <param name="component">The component.</param>
        public void RecordInstallNonfatalError(IInstallableComponent component)
        {
            // A null component throws here before the flag is set.
            Log.TraceErr("Recording non-fatal installation failure from component '{0}'", component.Name);
            this.InstallNonfatalError = true;
        }

        /// <summary>
        /// Records the install as aborted.
        /// </summary>
        /// <param name="error">The error.</param>
        public void RecordInstallAsAborted(ComponentInstallException error)
        {
            // The error is used for its Descriptor and link, so a null argument throws before
            // InstallAborted is set.
            Log.TraceErr("Recording non-fatal installation failure for '{0}'. See {1}", error.Descriptor, error.ComponentFailureArticleLink);
            this.InstallAborted = true;
            this.UI.Error = error;
        }

        /// <summary>
        /// Suspends the reboot events.
        /// </summary>
        /// <param name="componentName">Name of the component.</param>
        public void SuspendRebootEvents(string componentName)
        {
            Log.TraceMsg("Asked by '{0}' to suspend reboot events.", componentName);
            this.suspendRebootEvents = true;
        }

        /// <summary>
        /// Resumes the reboot events.
        /// </summary>
        /// <param name="componentName">Name of the component.</param>
        public void ResumeRebootEvents(string componentName)
        {
            Log.TraceMsg("Asked by '{0}' to resume reboot events.", componentName);
            this.suspendRebootEvents = false;
        }

        /// <summary>
        /// Default to a UI that (as far as possible, ignores all status requests)
        /// </summary>
        private sealed class DummyUI : IInstallationUI
        {
            /// <summary>
            /// Gets or sets the current component group.
            /// </summary>
            /// <value>The current component group.</value>
            public IInstallableComponentGroup CurrentComponentGroup { get; set; }
            
            /// <summary>
            /// Gets or sets the current component.
            /// </summary>
            /// <value>The current component.</value>
            public IInstallableComponent CurrentComponent { get; set; }
            
            /// <summary>
            /// Gets or sets the current component group installation action.
            /// </summary>
            /// <value>The current component group installation action.</value>
            public GroupAction CurrentComponentGroupAction { get; set; }
            
            /// <summary>
            /// Gets or sets the error.
            /// </summary>
            /// <value>The error.</value>
            public Exception Error { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the user canceled the installation.
            /// </summary>
            /// <value><c>true</c> if canceled; otherwise, <c>false</c>.</value>
            public bool Canceled { get; set; }
            
            /// <summary>
            /// Gets or sets the total of all the time estimates for each activity in seconds.
            /// </summary>
            /// <value>The estimated total time.</value>
            public double EstimatedTotalTime { get; set; }
            
            /// <summary>
            /// Gets or sets the total of all the time elapsed for complete activities.
            /// Ignores currently active activity.
            /// </summary>
            /// <value>The estimated elapsed time.</value>
            public double EstimatedElapsedTime { get; set; }

            /// <summary>
            /// Actions the started.
            /// </summary>
            public void ActionStarted()
            {
            }

            /// <summary>
            /// Action Failed
            /// </summary>
            public void ActionFailed()
            {
            }

            /// <summary>
            /// Alls the group actions finished.
            /// </summary>
            public void AllGroupActionsFinished()
            {
            }

            /// <summary>
            /// Alls the actions finished.
            /// </summary>
            public void AllActionsFinished()
            {
            }

            /// <summary>
            /// Actions the finished.
            /// </summary>
            public void ActionFinished()
            {
            }

            /// <summary>
            /// Records the component steps done.
            /// </summary>
            /// <param name="seconds">The seconds.</param>
            public void RecordComponentStepsDone(double seconds)
            {
            }

        }
    }
}
