/*
 * Drives the AppDisk plug-in through its synchronous command queue: CreateOSSnapshot starts a
 * snapshot keyed by a fresh task GUID, the status is polled until Completed, and the produced
 * files come back as a binary-serialized list. Layer creation is then started and followed through
 * a registry status key. PATH, ProgramFiles and that key are shared across the process or machine,
 * so they are set before the plug-in starts and reset in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Obrotro.AppDiskPlugin;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Tests.Accessors;
using Obrotro.Tests.Part032;
using Xunit;

namespace Obrotro.Tests.Part052
{
    /// <summary>The AppDisk plug-in's OS snapshot (OSSnapshot, then PEDumper and pedotnumper through CMD.exe, whose
    /// stand-in is found on PATH) and its layer steps (CtxAds under %ProgramFiles%), with the tools beside this test.</summary>
    [Collection("AppDisk programs")]
    public class AppDiskSnapshotTests
    {
        /// <summary>
        /// Wraps one command in a one-message list and returns the only response; Single throws if
        /// the plug-in answers with none or with several.
        /// </summary>
        static PluginSynchronousMessageResponse Call(string command, byte[] body)
        {
            var list = new PluginSynchronousMessageList();
            list.MessageList.Add(new PluginSynchronousMessage(command, body));
            return CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.AppDiskPlugin", list).ResponseList.Single();
        }

        [Fact]
        public void SnapshotsTheConfiguredFoldersAndReportsTheLayerSteps()
        {
            string bin = Path.GetDirectoryName(typeof(AppDiskVdaPlugin).Assembly.Location), programFiles = AppDiskSample.NewDir();
            string path = Environment.GetEnvironmentVariable("PATH"), ctxAds = Path.Combine(bin, "CtxAds.exe");
            Directory.CreateDirectory(Path.Combine(programFiles, "Obrotro", "personal vDisk", "bin"));
            File.Copy(ctxAds, Path.Combine(programFiles, "Obrotro", "personal vDisk", "bin", "CtxAds.exe"));
            // Where the path separator is not a backslash, this lands as a second file whose name
            // holds the backslashes, so a lookup by either spelling finds the tool.
            File.Copy(ctxAds, Path.Combine(programFiles, @"Obrotro\personal vDisk\bin\CtxAds.exe"));
            // Removing the status key first, without failing when it is absent, keeps a
            // PercentDone left by an earlier run from ending the layer poll below at once.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro\VirtualDesktopAgent\AppDisksStatus", false);
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            var task = Guid.NewGuid();
            try
            {
                AppDiskVdaPlugin.StartPlugin();
                Assert.Equal(PluginSynchronousMessageSuccessStatus.Ok, Call("CreateOSSnapshot", task.ToByteArray()).Status);
                string status = null;
                // Polls up to 600 times with 100 ms between tries, about a minute in all.
                for (int i = 0; i < 600 && status != "Completed"; i++, Thread.Sleep(100))
                    status = Encoding.UTF8.GetString(Call("GetOSSnapshotStatus", new byte[0]).Message);
                var files = (List<string>)new BinaryFormatter().Deserialize(new MemoryStream(Call("GetOSSnapshotFiles", task.ToByteArray()).Message));
                Assert.Contains(files, f => f.EndsWith("OSSnapshot.msi"));
                Assert.Contains("<DotNet", File.ReadAllText(files.Single(f => f.EndsWith("_pedumper_output.xml"))));

                Assert.Equal("Started", Call("LayerCreationBegin", new byte[0]).ErrorMessage);
                string layer = null;
                // The status command is only sent once PercentDone reads 100; Convert.ToInt32
                // turns a missing value into 0, so an absent value keeps the loop polling for up
                // to about ten seconds.
                for (int i = 0; i < 100 && layer != "0,100"; i++, Thread.Sleep(100))
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\VirtualDesktopAgent\AppDisksStatus"))
                        if (key != null && Convert.ToInt32(key.GetValue("PercentDone")) == 100)
                            layer = Call("ReportLayerCreationBeginStatus", new byte[0]).ErrorMessage;
                }

                Assert.Equal("0,100", layer);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro\VirtualDesktopAgent\AppDisksStatus", false);
                PolicyValues.Prune(@"Software\Obrotro\VirtualDesktopAgent");
                NewFolders.Delete(programFiles);
                AppDiskPluginTests.StopPlugin();
                // The plug-in's working folder is named after the task GUID sent with
                // CreateOSSnapshot.
                Directory.Delete(Path.Combine(Path.GetTempPath(), "AppDiskVDAPlugin-" + task), true);
            }
        }
    }
}
