/*
 * Runs the VDA plug-in host on the virtualization plug-in with an App-V 5 client version in the
 * registry. The test then waits for the saved client state to show the policy's publishing servers
 * and isolation groups. WaitFor polls that state, and Dispose deletes the package files the test
 * writes.
 */
namespace Obrotro.Tests.Part074
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using AppVClientStandIn;
    using Obrotro.Tests.Accessors;
    using Obrotro.Tests.Part016;
    using Obrotro.Tests.Part058;
    using Obrotro.VirtApp.Vda.Plugin;
    using Xunit;

    [Collection("Registry")]
    public class VirtAppPluginTests : IDisposable
    {
        private readonly Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        /// <summary>
        /// Deletes the .appv files written for the two package ids.
        /// </summary>
        public void Dispose() => Array.ForEach(new[] { a, b }, p => File.Delete(Path.Combine(Path.GetTempPath(), p + ".appv")));

        /// <summary>
        /// Reloads the client state every 200 ms and fails after 30 seconds.
        /// </summary>
        private static void WaitFor(Func<ClientState, bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition(ClientState.Load()))
            {
                Assert.True(clock.ElapsedMilliseconds < 30000, "The App-V client did not get the policy.");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Started by the plug-in host with an App-V 5 client installed, the plug-in gives the App-V service the
        /// publishing servers of policy with their settings, the packages of the isolation groups and the groups
        /// themselves; a changed server policy is given again.
        /// </summary>
        [Fact]
        public void PushesThePolicyToTheAppVService()
        {
            Guid av = Guid.NewGuid(), bv = Guid.NewGuid();
            // Writes a package file for p and builds one isolation-group member from its fields
            // joined by semicolons: a new GUID, what AppvPackage.Write returns, the package id,
            // the version id and the name.
            string asd(Guid p, Guid v, string name) => $"{Guid.NewGuid()};{AppvPackage.Write(Path.Combine(Path.GetTempPath(), p + ".appv"), p, v)};{p};{v};{name}";
            using (new AppVServiceRun())
            using (var policy = new PolicyValues()
                .Set(@"SOFTWARE\Microsoft\AppV\Client", "Version", "5.1.85.0")
                .Set(@"Software\Policies\Obrotro\AppV", "AppVServers", new[] { "Pub1+1+0+7+0+1+1+2+1;http://127.0.0.1:8080" })
                .Set(@"Software\Policies\Obrotro\AppLibrary", "IsolationGroup", new[] { $"{Guid.NewGuid()};Office;Tools|{asd(a, av, "Word")}|{asd(b, bv, "Excel")}" }))
            {
                // The host gets the plug-in's path and empty input; the checks after Run poll,
                // because the push may complete after Run returns.
                string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Obrotro.VirtApp.Vda.Plugin.dll");
                FenvavelVdaPluginHost.Program.Run(new[] { plugin }, new StringReader(""), new StringWriter());

                // The group named Office must appear as XD-Office, holding both packages.
                WaitFor(state => state.ConnectionGroups.Any(g => g.Name == "XD-Office" && g.GetPackages().Length == 2));
                var server = ClientState.Load().PublishingServers.Single();
                // From the first server entry, the client must hold the URL with intervals 7 and
                // 2.
                Assert.Equal(new object[] { "http://127.0.0.1:8080", 7, 2 }, new object[] { server.URL, server.GlobalRefreshInterval, server.UserRefreshInterval });

                // Changing the policy within the same PolicyValues scope must replace the server
                // list, not add to it.
                policy.Set(@"Software\Policies\Obrotro\AppV", "AppVServers", new[] { "Pub2;http://127.0.0.1:9090" });
                WaitFor(state => state.PublishingServers.Select(s => s.URL).SequenceEqual(new[] { "http://127.0.0.1:9090" }));

                // The plug-in stays subscribed for the rest of the process: later tests' policy is not its.
                AppVAccessors.Settings.PropertyChanged -= (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler),
                    typeof(VirtAppPlugin).GetMethod("ChangedEventHandler", BindingFlags.NonPublic | BindingFlags.Static));
            }
        }
    }
}
