/*
 * Defines the DESKTOPSTUDIO group, which holds the management console component. It extends the
 * base environment checks: when the WebStudio feature is enabled, it adds a browser issue if the
 * detected browsers are too old. The combined result is computed on the first call and cached.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.Console.Common.Services;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class ManagementConsoleComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "DESKTOPSTUDIO";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public ManagementConsoleComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupMgtConsole, Resources.ComponentGroupMgtConsoleHotkey, Resources.ComponentGroupMgtConsoleDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(ManagementConsoleComponent)));
        }

        /// <summary>
        /// Null means the issues have not been computed yet. After the first call the same list is
        /// returned, and the environment is never checked again.
        /// </summary>
        private IList<string> _environmentIssues = null;
        public override IList<string> CheckForEnvironmentIssues()
        {
            if (_environmentIssues == null)
            {
                // The browser issue is added to the list returned by the base method, not to a
                // copy of it.
                _environmentIssues = base.CheckForEnvironmentIssues();

                if (EnabledFeatures.WebStudio)
                {
                    var browserService = new BrowserService(InstallationEnvironment.Container);
                    var currentIeVersion = browserService.ObtainInternetExplorerVersion();
                    var currentEdgeVersion = browserService.ObtainEdgeVersion();
                    // Both conditions must hold. For example, an IE version below IE8 with an Edge
                    // version present adds no issue.
                    if (currentIeVersion < IEVersion.IE8 && currentEdgeVersion == null)
                    {
                        _environmentIssues.Add(Resources.ComponentGroupMgtConsole_Browser_Issue);
                    }
                }
            }
            return _environmentIssues;
        }
    }
}
