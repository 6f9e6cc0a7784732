namespace Obrotro.Tests.Part016
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using AppVClientStandIn;

    /// <summary>
    /// The App-V service MiteTo for one test, on an empty App-V client (the PowerShell stand-in's state, removed again): run by
    /// Mono's service host from 016's own output (the tests' folder holds 077's ServiceProcess stand-in), and
    /// ended as the host ends a service (SIGTERM: OnStop).
    /// </summary>
    internal sealed class AppVServiceRun : IDisposable
    {
        private readonly NewFolders client = new NewFolders(ClientState.Folder);
        private readonly Process host;

        public AppVServiceRun()
        {
            ClientState.Reset();
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../016_Obrotro/bin/Debug/net48/MiteTo.exe"));
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            host = Process.Start(new ProcessStartInfo("mono-service", $"--debug -l:{lockFile} -d:{Path.GetDirectoryName(exe)} \"{exe}\"") { UseShellExecute = false, RedirectStandardError = true });
            // The clients wait for the pipe without a limit: a service that does not serve fails the test here.
            try
            {
                using (var probe = new NamedPipeClientStream(".", "galretiaAppVSeviceUserPipe"))
                {
                    probe.Connect(20000);
                }
            }
            catch (TimeoutException)
            {
                if (!host.HasExited)
                    host.Kill();
                throw new TimeoutException("MiteTo does not serve: " + host.StandardError.ReadToEnd());
            }
        }

        public void Dispose()
        {
            // A connection made while the service closes its last one is dropped under Mono (see AppVService):
            // the service is stopped once it waits for the next one.
            System.Threading.Thread.Sleep(1000);
            Process.Start("kill", host.Id.ToString()).WaitForExit();
            try
            {
                if (!host.WaitForExit(20000))
                {
                    host.Kill();
                    throw new TimeoutException("MiteTo did not stop.");
                }
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
