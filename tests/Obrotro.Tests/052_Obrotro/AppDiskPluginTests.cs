using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Obrotro.AppDiskPlugin;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Tests.Part032;
using Xunit;

namespace Obrotro.Tests.Part052
{
    /// <summary>The AppDisk plug-in, started as the broker agent starts it and called through 078's command queue. It looks for
    /// the AppDisk at the root of each fixed drive; under Mono that is "/", where the test lays the sample AppDisk out.</summary>
    [Collection("AppDisk programs")]
    public class AppDiskPluginTests
    {
        static PluginSynchronousMessageResponse Call(string command, byte[] body)
        {
            var list = new PluginSynchronousMessageList();
            list.MessageList.Add(new PluginSynchronousMessage(command, body));
            return CommandQueue.CallSynchronousMethodOnPlugin("Obrotro.AppDiskPlugin", list).ResponseList.Single();
        }

        static byte[] Chunk(Guid task, string file, int offset, int size)
        {
            var request = new ChunkRequest { TaskId = task, FileName = file, Offset = offset, Size = size };
            var bytes = new byte[Marshal.SizeOf(request)];
            IntPtr data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.StructureToPtr(request, data, false);
            Marshal.Copy(data, bytes, 0, bytes.Length);
            Marshal.FreeHGlobal(data);
            return bytes;
        }

        /// <summary>
        /// Takes the plug-in out of the process again: it has no stop, and its session listeners, which StartPlugin
        /// registers each time, would log later tests' sessions. Its log goes too.
        /// </summary>
        internal static void StopPlugin()
        {
            foreach (var field in typeof(SessionNotifications).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (field.GetValue(null) is Delegate handlers)
                    field.SetValue(null, handlers.GetInvocationList().Where(d => !(d.Target is AppDiskPluginSessionEventListener)).Aggregate((Delegate)null, Delegate.Combine));
            }
            File.Delete(Path.Combine(Path.GetTempPath(), "AppDiskVdaPluginlog.txt"));
        }

        static void Run(string program, string arguments)
        {
            using (var process = System.Diagnostics.Process.Start(program, arguments))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void MakesTheMetadataOfTheAppDiskAndServesItInChunks()
        {
            // The AppDisk is a volume of its own: a folder bind-mounted as a drive.
            string volume = AppDiskSample.NewDir(), drive = volume + "-drive";
            Directory.CreateDirectory(drive);
            Run("mount", "--bind " + volume + " " + drive);
            var task = Guid.NewGuid();
            string written = Path.Combine(Path.GetTempPath(), "AppDiskVDAPlugin-" + task, "PEDetails.xml.gz");
            try
            {
                AppDiskSample.Lay("v1", drive);
                // The plug-in finds the drive by the metadata on the volume; the reader joins its name with a backslash.
                File.Copy(AppDiskSample.MetadataPath(drive), Path.Combine(drive, "AppDiskMetadata.xml"));
                File.Copy(typeof(AppDiskDNA.AppDisk).Assembly.Location, Path.Combine(drive, @"\Program Files\Demo\lib.dll"));

                AppDiskVdaPlugin.StartPlugin();
                Assert.Equal("1", Call("GetPluginVersion", new byte[0]).ErrorMessage);
                Assert.Equal("0a1b2c3d-0000-4000-8000-000000000001", Encoding.ASCII.GetString(Call("GetLayerGUID", new byte[0]).Message));

                Assert.Equal(PluginSynchronousMessageSuccessStatus.Ok, Call("CreateBriveTorMetadata", task.ToByteArray()).Status);
                string status = "Running";
                for (int i = 0; i < 600 && status == "Running"; i++, Thread.Sleep(100))
                    status = Encoding.UTF8.GetString(Call("GetBriveTorMetadataStatus", task.ToByteArray()).Message);
                Assert.Equal("Completed", status);

                long size = BitConverter.ToInt64(Call("GetBriveTorMetadataSize", Chunk(task, "PEDetails.xml.gz", 0, 0)).Message, 0);
                var joined = new MemoryStream();
                for (int offset = 0; offset < size; offset += 100)
                    joined.Write(Call("GetBriveTorMetadataChunk", Chunk(task, "PEDetails.xml.gz", offset, 100)).Message, 0, (int)Math.Min(100, size - offset));
                Assert.Equal(File.ReadAllBytes(written), joined.ToArray());
                Assert.Contains("lib.dll", Encoding.UTF8.GetString(AppDiskVdaPlugin.Decompress(joined.ToArray())));
            }
            finally
            {
                Run("umount", drive);
                NewFolders.Delete(Path.GetDirectoryName(written));
                NewFolders.Delete(volume);
                NewFolders.Delete(drive);
                Array.ForEach(Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(drive) + "*"), File.Delete);
                StopPlugin();
            }
        }
    }
}
