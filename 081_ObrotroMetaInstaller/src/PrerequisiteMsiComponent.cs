using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.Analytics;
using static Obrotro.MetaInstaller.Analytics.Session;


namespace Obrotro.MetaInstaller
{
    public abstract class PrerequisiteMsiComponent : MsiComponent
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PrerequisiteMsiComponent"/> class.
        /// </summary>
        protected PrerequisiteMsiComponent(InstallationManager manager) 
            : base(manager)
        {
        }

        #endregion Constructor

        /// <summary>
        /// Performs the install.
        /// </summary>
        /// <param name="context">The install context.</param>
        public override void Install(InstallationContext context)
        {
            
            // Tags the install with an analytics package event before the MSI install runs; the
            // event is named after the concrete component type.
            context.AnalyticsEvent = Controller.NewPkgEvent("PRQmsiCo", "instal-prmc", GetType().Name);

            base.Install(context);
        }
    }
}
