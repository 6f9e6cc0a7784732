/*
 * Runs pedotnumper on a hand-made PEDumper result that lists pedotnumper.exe itself, then checks
 * that the same XML file is rewritten with the method calls, P/Invoke imports, referenced
 * assemblies and exposed methods found in that assembly. A second test runs the program under Mono
 * with a missing option value and checks the usage text on standard error and the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obrotro.Tests.Part032;
using Xunit;

namespace Obrotro.Tests.Part060
{
    /// <summary>
    /// The program changes the working directory to each assembly's folder.
    /// </summary>
    [Collection("AppDisk programs")]
    public class PEDotNumperTests : IDisposable
    {
        private readonly string dir = AppDiskSample.NewDir();

        public void Dispose() => NewFolders.Delete(dir);

        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pedotnumper.exe");

        [Fact]
        public void EnrichesThePEDumperOutputInPlace()
        {
            // pedotnumper.exe itself: a .NET exe with a P/Invoke of kernel32.dll's SetErrorMode.
            File.Copy(Exe, Path.Combine(dir, "pedotnumper.exe"));
            // The input holds one Directory naming the test folder and one File in it, with a
            // single mscoree.dll import and no exports.
            var xml = Path.Combine(dir, "pedumper.xml");
            new XElement("FileAnalyserResults", new XElement("Directory", new XAttribute("path", dir),
                new XElement("File", new XAttribute("name", "pedotnumper.exe"),
                    new XElement("Imports", new XElement("SourceFile", new XAttribute("name", "mscoree.dll"), new XElement("Import", new XAttribute("name", "_CorExeMain")))),
                    new XElement("Exports")))).Save(xml);

            // The entry point changes the working directory, so it is saved here and put back even
            // if the call throws.
            var cwd = Directory.GetCurrentDirectory();
            object code;
            // The output value as a separate argument, the form the VDA plug-in passes.
            try { code = typeof(BriveTor.ASM.Tools.PEDotNumper.ExclusionFilter).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-pedumper_output:" + xml, "-pedotnumper_output:", xml } }); }
            finally { Directory.SetCurrentDirectory(cwd); }

            Assert.Equal(0, code);
            var file = XDocument.Load(xml).Descendants("File").Single();
            var imports = file.Element("Imports");
            Assert.Contains(imports.Elements("MethodCall"), m => (string)m.Attribute("name") == "ReadAssembly(System.String)" && (string)m.Attribute("method_source") == "Mono.Cecil.AssemblyDefinition");
            // Referenced assemblies appear as SourceFile entries carrying their full name; only
            // the version prefix is checked.
            Assert.Contains(imports.Elements("SourceFile"), s => (string)s.Attribute("name") == "Mono.Cecil" && ((string)s.Attribute("full_name")).StartsWith("Mono.Cecil, Version=0.11.6.0"));
            Assert.Equal("SetErrorMode", (string)imports.Elements("SourceFile").Single(s => (string)s.Attribute("name") == "kernel32.dll").Element("Import").Attribute("name"));
            // A plain [DllImport]: neither exact spelling nor best-fit mapping.
            Assert.Equal(new[] { "0", "0" }, new[] { "exact_spelling", "best_fit_mapping" }.Select(a => (string)imports.Descendants("Import").Single(i => (string)i.Attribute("name") == "SetErrorMode").Attribute(a)));
            // Methods of the assembly show up as ExposedMethod entries under Exports.
            Assert.Contains(file.Element("Exports").Elements("ExposedMethod"), m => (string)m.Attribute("name") == "CheckXmlString(System.String)");
            Assert.NotNull(imports.Element("DotNet").Element("Assembly"));
        }

        [Fact]
        public void AMissingValuePrintsTheUsageAndFailsOnTheEmptyInput()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" -pedumper_output") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Closing standard input at once gives the program an empty input to read after it
                // prints the usage.
                p.StandardInput.Close();
                // Standard error is read to its end before WaitForExit, so the child cannot block
                // on a full pipe.
                Assert.Contains("-pedumper_output:<pedumper-output-xml-path-file>", p.StandardError.ReadToEnd());
                p.WaitForExit();
                Assert.Equal(2, p.ExitCode);
            }
        }
    }
}
