namespace Obrotro.MetaInstaller.UI.Pages.Common
{
    /// <summary>
    /// What state is the installation in, used to set instructional text in the installation pages
    /// </summary>
    public enum ProgressState
    {
        /// <summary>
        /// The state of the component group represented in this model is not yet started.
        /// </summary>
        NotStarted,

        /// <summary>
        /// The state of the component group represented in this model is currently downloading 
        /// the appropriate installers from the requested repositories.
        /// </summary>
        Downloading,

        /// <summary>
        /// The state of the component group represented in this model is that they're currently 
        /// in the process of getting installed.
        /// </summary>
        Installing,

        /// <summary>
        /// The state of the component group represented in this model is that they're currently 
        /// in the installed state.
        /// </summary>
        Installed,

        /// <summary>
        /// The state of the component group represented in this model is that they're currently 
        /// in the process of getting removed.
        /// </summary>
        Removing,

        /// <summary>
        /// The state of the component group represented in this model is that they're currently 
        /// in the removed state.
        /// </summary>
        Removed,

        /// <summary>
        /// The state of the component group represented in this model is that the components in the 
        /// related group are integrating into the system, needing any additional supporting 
        /// components/configuration.
        /// </summary>
        Initializing,

        /// <summary>
        /// The state of the component group represented in this model is that the components in the 
        /// related group are integrated into the system and needing any additional supporting 
        /// components/configuration.
        /// </summary>
        Initialized,

        /// <summary>
        /// The state of the component group represented in this model is that the components in the 
        /// related group are configuring any additional project specific settings after being installed
        /// into the system.
        /// </summary>
        Reconfiguring,

        /// <summary>
        /// The state of the component group represented in this model is that the components in the 
        /// related group are configuring any additional project specific settings after being installed
        /// into the system.
        /// </summary>
        Reconfigured,

        /// <summary>
        /// The state of the component group represented in this model is that the components 
        /// in the related group have failed for some general reason that is represented in the phase 
        /// they failed.
        /// </summary>
        Failed,

        /// <summary>
        /// The post-install tasks have finished.
        /// </summary>
        Completed,

        /// <summary>
        /// The post-install tasks have finished, with non-fatal errors during the install.
        /// </summary>
        CompletedWithErrors
    }
}
