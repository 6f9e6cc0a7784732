namespace Obrotro.Tests.Part049
{
    using Obrotro.Tests.Accessors;
    using Obrotro.VirtApp.Vda.Launcher;
    using Xunit;

    /// <summary>
    /// The launcher's own classes that hold no window. VirtAppLauncher itself keeps its WPF application and window
    /// in static fields, so under Mono (no WPF) the class does not load: its parsing is followed through the code.
    /// </summary>
    [Collection("Registry")]
    public class VirtAppLauncherTests
    {
        /// <summary>
        /// A single-admin command line names its application by the id of an entry of the AppLibrary policy (found
        /// by prefix), from which the application wrapper takes the package, version, name and source.
        /// </summary>
        [Fact]
        public void ReadsASingleAdminApplicationFromPolicy()
        {
            const string appId = "6b1c2f0e-5d7a-4a8e-9d3c-2f1e0a9b8c7d", package = "11111111-2222-3333-4444-555555555555", version = "66666666-7777-8888-9999-000000000000";
            using (new PolicyValues().Set(@"SOFTWARE\Policies\Obrotro\AppLibrary", "ApplicationStartDetails",
                new[] { "aaaa;x;p;v;Other", $"{appId};\\\\srv\\share\\notes.appv;{package};{version};Notes" }))
            {
                var details = new LaunchingDetails(null, LaunchingMode.SingleAdmin, new[] { appId, "-new" });
                details.ApplicationWrapper.Identifier = appId.Substring(0, 8).ToUpperInvariant();
                Assert.Equal("Notes", details.ApplicationWrapper.SingleAdminApplication.ApplicationName);
                Assert.Equal(new[] { package, version, @"\\srv\share\notes.appv", "\"-new\"" },
                    new[] { details.ApplicationWrapper.PackageGuid, details.ApplicationWrapper.VersionGuid, details.ApplicationWrapper.SourcePath, details.ApplicationWrapper.CmdLineParameters });
            }
        }
    }
}
