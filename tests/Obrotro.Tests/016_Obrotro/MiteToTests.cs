/*
 * Drives the App-V service's broker agent pipe while an AppVServiceRun is live, then reloads
 * ClientState to see what each request changed. Packages must already be in the client, added
 * through the AppvClient PowerShell module, before a request can group them or clean them out.
 * Policy values are set for the length of a using block, and the Registry collection keeps these
 * tests from running alongside others that touch the same keys. Dispose deletes the temp package
 * files named after the two Guids.
 */
namespace Obrotro.Tests.Part016
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Management.Automation.Runspaces;
    using AppVClientStandIn;
    using Obrotro.Tests.Accessors;
    using Obrotro.Tests.Part058;
    using Obrotro.VirtApp.Vda.Common;
    using Xunit;

    [Collection("Registry")]
    public class MiteToTests : IDisposable
    {
        /// <summary>
        /// Package ids for the test; each names a temp .appv file that Dispose removes, and b is
        /// also the package placed in the legacy cache.
        /// </summary>
        private readonly Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        /// <summary>
        /// File.Delete does not throw for a missing file, so this also works for a test that never
        /// wrote them.
        /// </summary>
        public void Dispose() => Array.ForEach(new[] { a, b }, p => File.Delete(Path.Combine(Path.GetTempPath(), p + ".appv")));

        /// <summary>
        /// Requests that carry no data, such as the remove and cleanup requests, leave body null.
        /// </summary>
        private static Response Send(RequestTask task, string body = null)
        {
            return AppVService.SendBrokerAgentPipeMessage(new Request { RequestTask = task, MessageBody = body });
        }

        /// <summary>Adds a package to the App-V client, as its own cmdlet does.</summary>
        internal static void AddToClient(string appv)
        {
            // Starts from the default session state and imports the AppvClient module so the
            // Add-AppvClientPackage cmdlet resolves in the runspace.
            var session = InitialSessionState.CreateDefault();
            session.ImportPSModule(new[] { "AppvClient" });
            using (var runspace = RunspaceFactory.CreateRunspace(session))
            {
                runspace.Open();
                var pipeline = runspace.CreatePipeline();
                pipeline.Commands.AddScript($"Add-AppvClientPackage -Path '{appv}'");
                // Invoke runs the script synchronously, so the package is in the client before the
                // runspace is disposed.
                pipeline.Invoke();
            }
        }

        /// <summary>
        /// The broker agent pipe adds publishing servers with their settings and removes those not set by group
        /// policy, creates the connection group of an isolation group in policy, and cleans a package out of the
        /// legacy cache that policy no longer names. OnStop then shuts both pipes.
        /// </summary>
        [Fact]
        public void AnswersTheBrokerAgentRequests()
        {
            Guid group = Guid.NewGuid(), av = Guid.NewGuid(), bv = Guid.NewGuid();
            string dir = Path.Combine(Path.GetTempPath(), "ObrotroAppVPkgCache");
            Directory.CreateDirectory(dir);
            // Puts package b, version bv, into the legacy cache folder under a subfolder, with the
            // ids in its file name.
            string cached = AppvPackage.Write(Path.Combine(dir, $@"x\Old_{b}_{bv}.appv"), b, bv);
            // Builds one member entry of an isolation group as five semicolon-separated fields: a
            // fresh Guid, the path of a package written to temp, the package id, the version id
            // and a display name.
            string asd(Guid p, Guid v, string name) => $"{Guid.NewGuid()};{AppvPackage.Write(Path.Combine(Path.GetTempPath(), p + ".appv"), p, v)};{p};{v};{name}";
            // The value starts with the group id and the names Office and Tools, then adds one
            // '|'-separated entry for each member, Word (a) and then Excel (b).
            string isolationGroup = $"{group};Office;Tools|{asd(a, av, "Word")}|{asd(b, bv, "Excel")}";
            using (var run = new AppVServiceRun())
            using (new PolicyValues().Set(@"SOFTWARE\Policies\Obrotro\AppLibrary", "IsolationGroup",
                new[] { isolationGroup }))
            {
                // The body is a URL followed by eight numeric fields; the next assertion reads
                // back how the service stored them.
                Assert.Equal(ResponseCode.None, Send(RequestTask.AddPublishingServerRequest, "http://127.0.0.1:8080;1;0;7;0;1;1;2;1").ResponseCode);
                var server = ClientState.Load().PublishingServers.Single();
                Assert.Equal(new object[] { "http://127.0.0.1:8080", true, 7, "Hour", 2, "Day" },
                    new object[] { server.URL, server.GlobalRefreshEnabled, server.GlobalRefreshInterval, server.GlobalRefreshIntervalUnit, server.UserRefreshInterval, server.UserRefreshIntervalUnit });
                // No server here is set by group policy, so removing all of them leaves the list
                // empty.
                Assert.Equal(ResponseCode.None, Send(RequestTask.RemoveAllPublishingServersRequest).ResponseCode);
                Assert.Empty(ClientState.Load().PublishingServers);

                // Both packages must already be in the client for the update to build a connection
                // group from them.
                AddToClient(Path.Combine(Path.GetTempPath(), a + ".appv"));
                AddToClient(Path.Combine(Path.GetTempPath(), b + ".appv"));
                Assert.Equal(ResponseCode.None, Send(RequestTask.UpdateIsolationGroupsRequest).ResponseCode);
                var connectionGroup = ClientState.Load().ConnectionGroups.Single();
                // The connection group is named after the isolation group's first name, Office,
                // with an XD- prefix.
                Assert.Equal("XD-Office", connectionGroup.Name);
                Assert.Equal(new[] { a, b }, connectionGroup.Packages.Select(p => p.PackageId));
            }

            // This run has no isolation group policy, so the cached copy of b is no longer named
            // by policy.
            using (var run = new AppVServiceRun())
            {
                AddToClient(cached);
                Assert.Equal(ResponseCode.None, Send(RequestTask.CleanupCacheRequest).ResponseCode);
                Assert.Empty(ClientState.Load().Packages);
                // Cleanup removes the whole cache folder, not only the package file.
                Assert.False(Directory.Exists(dir));
            }

            // Once the run is disposed nothing listens on the pipe, so connecting times out after
            // 500 ms.
            using (var client = new NamedPipeClientStream(".", "galretiaAppVSeviceBrokerAgentPipe"))
            {
                Assert.Throws<TimeoutException>(() => client.Connect(500));
            }
        }

        /// <summary>A request the service cannot carry out, or one sent on the wrong pipe, gets an error response.</summary>
        [Fact]
        public void AnswersABadRequestWithAnError()
        {
            using (new AppVServiceRun())
            {
                // A file: URL is refused, and the message says why.
                var response = Send(RequestTask.AddPublishingServerRequest, "file:///srv/appv");
                Assert.Equal(ResponseCode.Error, response.ResponseCode);
                Assert.Contains("valid http(s) address", response.MessageBody);
                // A body with fewer than the nine fields sent in the other test is also refused.
                Assert.Equal(ResponseCode.Error, Send(RequestTask.AddPublishingServerRequest, "http://127.0.0.1:8080;1;0;7").ResponseCode);
                // The cleanup request is accepted only on the broker agent pipe.
                response = AppVService.SendUserPipeMessage(new Request { RequestTask = RequestTask.CleanupCacheRequest });
                Assert.Contains("does not have permission", response.MessageBody);
                // None of the refused requests left a publishing server behind.
                Assert.Empty(ClientState.Load().PublishingServers);
            }
        }
    }
}
