/*
 * Runs the MSI XML creator by invoking its assembly's entry point in process on an AppDisk sample,
 * then reads the tables, file details and PE details it writes, along with their gzip copies. Each
 * test gets a fresh folder from AppDiskSample.NewDir, removed again in Dispose, and shares a
 * collection with the other AppDisk program tests so they do not run side by side.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Obrotro.Tests.Part032;
using Xunit;

namespace Obrotro.Tests.Part059
{
    [Collection("AppDisk programs")]
    public class MsiXmlCreatorTests : IDisposable
    {
        private readonly string dir = AppDiskSample.NewDir();

        public void Dispose() => NewFolders.Delete(dir);

        static int Main(params string[] args)
        {
            // Passes the arguments as the single string[] parameter of Main and unboxes its int
            // exit code.
            return (int)typeof(MsiXMLCreator.MSISchemaDefinition).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void WritesTheMsiTablesFileDetailsAndPeDetailsOfAnAppDisk()
        {
            var root = Path.Combine(dir, "E:");
            var output = Path.Combine(dir, "out");
            AppDiskSample.Lay("v1", root);
            // The listed files, as the program joins them onto the root; lib.dll is a real PE.
            File.WriteAllText(Path.Combine(root, @"\Program Files\Demo\demo.txt"), "hello\n");
            File.Copy(typeof(AppDiskDNA.AppDisk).Assembly.Location, Path.Combine(root, @"\Program Files\Demo\lib.dll"));

            Assert.Equal(0, Main(root, output));

            // Each XML file is also written gzip-compressed; decompressing it must give the same
            // text.
            foreach (var name in new[] { "MSITables.xml", "MSIUnknown.xml", "PEDetails.xml" })
                using (var gz = new GZipStream(File.OpenRead(Path.Combine(output, name + ".gz")), CompressionMode.Decompress))
                    Assert.Equal(File.ReadAllText(Path.Combine(output, name)), new StreamReader(gz).ReadToEnd());

            var tables = XDocument.Load(Path.Combine(output, "MSITables.xml")).Root;
            // The Registry rows' values in written order, as laid by the v1 sample.
            Assert.Equal(new[] { "Demo", "7", "#x010203" }, tables.Elements("Registry").Select(r => (string)r.Element("Value")));
            Assert.Equal(@"SOFTWARE\\Obrotro\AppDiskDemo", (string)tables.Element("Registry").Element("Key"));
            Assert.Equal(new[] { @"\Program Files\Demo\demo.txt", @"\Program Files\Demo\lib.dll" }.Select(Path.GetFileName), tables.Elements("File").Select(r => (string)r.Element("FileName")));

            var details = XDocument.Load(Path.Combine(output, "FileDetails.xml")).Descendants("File");
            Assert.Equal("b1946ac92492d2347c6235b4d2611184", (string)details.First().Attribute("hash"));

            var lib = XDocument.Load(Path.Combine(output, "PEDetails.xml")).Descendants("File").Single(f => ((string)f.Attribute("name")).EndsWith("lib.dll"));
            // A managed DLL imports _CorDllMain from mscoree.dll, so this shows lib.dll went
            // through PE parsing.
            Assert.Equal("_CorDllMain", (string)lib.Descendants("SourceFile").Single(s => (string)s.Attribute("name") == "mscoree.dll").Element("Import").Attribute("name"));
        }

        [Fact]
        public void PeDetailsNameThePeFilesWhenTheFoldersAreGivenRelativeAsInTheReadme()
        {
            var cwd = Environment.CurrentDirectory;
            // Relative folder arguments resolve against the working directory, so it is switched
            // to the test folder and restored in finally.
            Environment.CurrentDirectory = dir;
            try
            {
                AppDiskSample.Lay("v1", "E:");
                Directory.CreateDirectory("E:");
                // Only the forward slash separates here, so the file lands inside E: under a name
                // that keeps its backslashes, the form the program joins onto the root.
                File.Copy(typeof(AppDiskDNA.AppDisk).Assembly.Location, @"E:/\Program Files\Demo\lib.dll");

                Assert.Equal(0, Main("E:", "out"));

                // The recorded name is the path relative to the root folder.
                Assert.Contains(XDocument.Load(@"out/PEDetails.xml").Descendants("File"), f => (string)f.Attribute("name") == @"\Program Files\Demo\lib.dll");
            }
            finally { Environment.CurrentDirectory = cwd; }
        }

        [Fact]
        public void ACancelledStreamerSignalsItsEnd()
        {
            var streamer = new BriveTor.ASM.Common.Streamer(new StringReader("hello"), new StringWriter());
            // Cancelling before streaming starts must still signal CompleteEvent within ten
            // seconds.
            streamer.RequestCancel();
            streamer.BeginStreaming();
            Assert.True(streamer.CompleteEvent.WaitOne(10000));
        }

        [Fact]
        public void NoArgumentsPrintTheUsageAndReturnOne()
        {
            var console = System.Console.Out;
            var text = new StringWriter();
            // Console output is captured to check the usage text and is put back in finally, even
            // if Main throws.
            System.Console.SetOut(text);
            try { Assert.Equal(1, Main()); }
            finally { System.Console.SetOut(console); }
            Assert.Contains("source [destination]", text.ToString());
        }
    }
}
