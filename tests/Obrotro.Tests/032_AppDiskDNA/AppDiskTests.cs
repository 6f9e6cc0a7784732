/*
 * Lays the sample AppDisks, v1 and v2, into a fresh temporary folder and checks what AppDisk.Open
 * reads from them. It also checks that Open returns null when the metadata is missing or unusable,
 * and that a layer inventory without its signature fails once files are enumerated. AppDiskSample
 * builds the layout: NewDir makes the folder, Lay copies a version's files into it, and
 * MetadataPath gives the place of the metadata file.
 */
using System;
using System.IO;
using System.Linq;
using AppDiskDNA;
using Xunit;

namespace Obrotro.Tests.Part032
{
    /// <summary>
    /// The sample AppDisks under AppDisk/: v1 in the format read before ProtocolVersion 2 (all
    /// hive files, the other hives empty), v2 in the .DRV.DAT format. Both hold the folder
    /// "\Program Files\Demo\" (demo.txt new, gone.txt deleted, lib.dll replaced, 4 GiB + 16 bytes)
    /// and the key "\Obrotro\AppDiskDemo" (Name "Demo", Count 7, Blob 01 02 03, Old removed).
    /// </summary>
    public static class AppDiskSample
    {
        public static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../032_AppDiskDNA/AppDisk"));

        /// <summary>Copies a sample under the names the reader joins onto root.</summary>
        public static void Lay(string version, string root, string layerDef = @"\ObrotroPvD\Settings\LayerDef")
        {
            // This runs before any copy because, for a rooted root, it creates the root folder
            // that the copies go into.
            var metadata = MetadataPath(root);
            // Each .xml file becomes the metadata file, and every other file keeps its name under
            // root plus layerDef.
            foreach (var f in Directory.GetFiles(Path.Combine(Folder, version)))
                File.Copy(f, f.EndsWith(".xml") ? metadata : root + layerDef + "\\" + Path.GetFileName(f));
        }

        /// <summary>The metadata's name as the reader joins it onto root (a rooted root is made a folder).</summary>
        public static string MetadataPath(string root)
        {
            // A relative root gets no folder and is only joined.
            if (Path.IsPathRooted(root)) Directory.CreateDirectory(root);
            // This is plain concatenation with a backslash rather than Path.Combine, so the result
            // matches the reader's join character for character.
            return root + @"\AppDiskMetadata.xml";
        }

        public static string NewDir()
        {
            // The GUID in "N" format gives each call a folder of its own, so tests never share
            // files.
            var dir = Path.Combine(Path.GetTempPath(), "appdisk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public class AppDiskTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test case and disposes it afterwards, so every case
        /// starts from an empty folder.
        /// </summary>
        private readonly string dir = AppDiskSample.NewDir();

        public void Dispose() => NewFolders.Delete(dir);

        [Theory]
        [InlineData("v1", 1)]
        [InlineData("v2", 2)]
        public void OpenReadsMetadataFilesAndRegistryValues(string version, int protocol)
        {
            // A folder named like a drive, under this test's own folder, serves as the layer root.
            var root = Path.Combine(dir, "E:");
            AppDiskSample.Lay(version, root);

            using (var disk = AppDisk.Open(root))
            {
                var meta = disk.QueryMetadata();
                Assert.Equal(protocol, meta.ProtocolVersion);
                Assert.Equal(5, meta.AppDiskPriority);
                Assert.Equal("17763", meta.OSInfo.BuildNumber);
                Assert.Equal("Demo App", meta.InstalledApplicationsInfo.Single().Name);

                var files = disk.EnumerateFiles();
                // gone.txt is absent because it was deleted in the sample; only the new and the
                // replaced file are listed, in this order.
                Assert.Equal(new[] { @"\Program Files\Demo\demo.txt", @"\Program Files\Demo\lib.dll" }, files.Select(f => f.FullName));
                // The value 0x100000010 is 4294967296 + 16, so a size above 32 bits must come
                // through whole.
                Assert.Equal(new[] { 6L, 0x100000010L }, files.Select(f => f.Size));

                var values = disk.EnumerateRegistryValues(AppDiskRegistryValueInfo.AppDiskRegistryHive.Software);
                Assert.Equal(new[] { "Name", "Count", "Blob" }, values.Select(v => v.Name));
                Assert.All(values, v => Assert.Equal(@"\Obrotro\AppDiskDemo", v.Key));
                Assert.Equal("Demo", values[0].Value);
                // Assert.Equal compares boxed values here, so the value must be an int 7; a long 7
                // would not be equal.
                Assert.Equal(7, values[1].Value);
                Assert.Equal(AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegBinary, values[2].ValueType);
                Assert.Equal(new byte[] { 1, 2, 3 }, values[2].Value);
            }
        }

        /// <summary>
        /// With null no metadata file is written at all; the other two give version 0 and a version
        /// that is not a number.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("<AppDiskMetadata><ProtocolVersion>0</ProtocolVersion></AppDiskMetadata>")]
        [InlineData("<AppDiskMetadata><ProtocolVersion>two</ProtocolVersion></AppDiskMetadata>")]
        public void OpenRefusesALayerWithoutUsableMetadata(string metadata)
        {
            var root = Path.Combine(dir, "E:");
            if (metadata != null)
                File.WriteAllText(AppDiskSample.MetadataPath(root), metadata);
            Assert.Null(AppDisk.Open(root));
        }

        [Fact]
        public void AnInventoryWithoutTheSignatureIsRejected()
        {
            var root = Path.Combine(dir, "E:");
            AppDiskSample.Lay("v2", root);
            File.WriteAllBytes(root + @"\ObrotroPvD\Settings\LayerDef\SNAPSHOT.DRV.DAT", new byte[24]);
            // Open itself succeeds, and the bad inventory only throws when the files are
            // enumerated.
            Assert.Throws<InvalidDataException>(() => AppDisk.Open(root).EnumerateFiles());
        }
    }
}
