/*
 * Reads an XML file-analysis report from a file or standard input and copies it node by node to a
 * file or standard output. Along the way it adds .NET details for files whose imports mark them as
 * managed assemblies. Main sets the Windows error mode, loads the exclusion filter, parses
 * arguments into static fields and runs DealWithPEDumperOutput. That pass follows Directory, File,
 * SourceFile and Import elements with a small state machine and calls WriteDotNetMethodExports at
 * the end of Exports and ExecuteAssemblyAnalysis at the end of Imports. Both read the assembly
 * with Mono.Cecil into static lists that are cleared for each file and filtered by the shared
 * exclusion filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Diagnostics;

using System.Reflection;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Runtime.InteropServices;
using BriveTor.ASM.Tools.PEDotNumper.DotNetArguments;

namespace BriveTor.ASM.Tools.PEDotNumper
{
    class Program
    {
        /// <summary>
        /// Path of the input report; null means the report is read from standard input.
        /// </summary>
        private static string pe_dumper_output = null;
        /// <summary>
        /// Path of the output report; null means standard output. When it equals the input path, a
        /// temp file is used instead and moved over the input at the end.
        /// </summary>
        private static string pe_dotnumper_output = null;
        /// <summary>
        /// When true, each analysed file is deleted from disk once its File element has been closed
        /// in the output.
        /// </summary>
        private static bool delete_files = false;
        /// <summary>
        /// A non-empty value makes Main take the single-assembly branch instead of the streaming
        /// pass.
        /// </summary>
        private static string assembly_pathfile = null;
        /// <summary>
        /// Marks that output went to a temp file, which must replace the input once both streams
        /// are closed.
        /// </summary>
        private static bool overwriting_file = false;
        
        /// <summary>
        /// Raw XML waiting to be written when the current Imports element closes;
        /// SpawnChildProcessAnalyseAssembly also uses it to collect a child process's standard
        /// output.
        /// </summary>
        private static string xml_imports_fragment = null;
        /// <summary>
        /// Raw XML waiting to be written just before the current File element closes, e.g.
        /// "&lt;DotNet /&gt;" queued when CorBindToRuntimeEx is imported.
        /// </summary>
        private static string xml_dotnet_fragment = null;

        /// <summary>
        /// Lists of method sources and method names to leave out, matched as case-insensitive
        /// substrings; LoadExclusionFilter replaces this instance with the embedded resource.
        /// </summary>
        private static ExclusionFilter exclusionfilter = new ExclusionFilter();

        /// <summary>
        /// Calls to methods not defined in the analysed assembly, one entry per call signature.
        /// This list and the two below are static scratch state, cleared for each assembly, so only
        /// one analysis can run at a time.
        /// </summary>
        private static List<DotNetMethodCallInfo> outgoingcalls = new List<DotNetMethodCallInfo>();
        /// <summary>
        /// Non-private methods gathered by BuildMethodExports, including synthetic entries for
        /// methods inherited from a base class in the same assembly.
        /// </summary>
        private static List<MethodDefinition> liExports = new List<MethodDefinition>();
        /// <summary>
        /// Top-level types and their direct nested types; FindBaseClass searches this list.
        /// </summary>
        private static List<TypeDefinition> liBaseRefList = new List<TypeDefinition>();

        #region Kernel32
        /// <summary>
        /// Windows SetErrorMode returns the previous mode, which Main uses to combine flags.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        static extern uint SetErrorMode(uint uMode);
        #endregion

        static int Main(string[] args)
        {
            // The inner call sets 0x8007 and returns the prior mode. The outer call ORs that prior
            // mode with SEM_FAILCRITICALERRORS (0x0001), SEM_NOGPFAULTERRORBOX (0x0002),
            // SEM_NOALIGNMENTFAULTEXCEPT (0x0004) and SEM_NOOPENFILEERRORBOX (0x8000), so Windows
            // shows no error dialogs while files are opened and loaded.
            SetErrorMode( SetErrorMode(0x8007) | 0x8000 | 0x0002 | 0x0001 | 0x0004);

            // Exit codes: 0 on success, 1 from the assembly branch's catch, and 2 when the
            // streaming pass throws.
            int ret_code = 0;

            // The filter is loaded before arguments are parsed and outside any try block. A
            // missing or unreadable resource therefore ends the process with an unhandled
            // exception before any output is written.
            LoadExclusionFilter();
            DealWithCommandLine(args);

            if (!String.IsNullOrEmpty(assembly_pathfile))
            {
                try
                {
                    Program.Log(String.Format("Analysing [{0}] ...", assembly_pathfile));
                    ret_code = 0;
                }
                catch (Exception e)
                {
                    ret_code = 1;
                    Program.Log(String.Format("Exception occurred [{0}]", e.Message));
                }
                finally
                {
                    Program.Log(String.Format("... analysed", assembly_pathfile));
                }
            }
            else
            {
                try
                {
                    // Failures while analysing one file are caught further down. Only failures of
                    // the pass as a whole reach this catch, such as an unreadable input file,
                    // malformed XML or a failed final move.
                    DealWithPEDumperOutput();
                }
                catch (Exception e)
                {
                    Program.Log(e.Message);
                    ret_code = 2;
                }
            }
            return ret_code;
        }

        private static void LoadExclusionFilter()
        {
            // GetManifestResourceStream returns null for a name that does not match an embedded
            // resource, and Deserialize then fails.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BriveTor.ASM.Tools.PEDotNumper.FilterXMLFile.xml"))
            {
                XmlSerializer xmlserializer = new System.Xml.Serialization.XmlSerializer(typeof(ExclusionFilter));

                exclusionfilter = (ExclusionFilter)xmlserializer.Deserialize(s);
            }
        }


        /// <summary>
        /// Tracks the position in the Directory &gt; File &gt; SourceFile nesting, so Import
        /// elements are inspected only under a mscoree.dll SourceFile.
        /// </summary>
        private enum filter_state
        {
            neutral,
            directory,
            filename,
            sourcefile
        }
        /// <summary>
        /// Scans the arguments in order, accepting forms such as -pedumper_output:file.xml,
        /// /pedumper-output file.xml or pedumper_output "file.xml". Unrecognised arguments are
        /// ignored, and a later occurrence of an option overwrites an earlier one.
        /// </summary>
        private static void DealWithCommandLine(string[] args)
        {
            IEnumerator _arg_enum = args.GetEnumerator();
            // IgnorePatternWhitespace drops the spaces in these patterns. None of the patterns is
            // anchored, so the option name may appear anywhere in the argument, and everything
            // after the optional colon becomes group 1.
            Regex cmd_PEDumper_Output = new Regex(@"[-/]? pedumper[-_]output :? (.*)", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            Regex cmd_PEDotNumper_Output = new Regex(@"[-/]? pedotnumper[-_]output :? (.*)", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            Regex cmd_Analyse_Assembly = new Regex(@"[-/]? analyse[-_]assembly :? (.*)", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            // .NET numbers unnamed groups before named ones, so Groups[1] is the run of characters
            // without quotes. The optional group q takes a leading quote and the back-reference
            // optionally matches the closing one, so 'C:\in.xml' yields C:\in.xml.
            Regex parameter_surround = new Regex(@"(?<q>['""])? ([^'""]+) \k<q>?", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            while (_arg_enum.MoveNext())
            {
                // up_cmdline is reused. Once an option matches, it holds that option's value, and
                // the checks that follow run against the value rather than the original argument.
                string up_cmdline = ((string)_arg_enum.Current);
                Match m_analyse_assembly = cmd_Analyse_Assembly.Match(up_cmdline);
                
                if (m_analyse_assembly.Success)
                {
                    // Groups.Count is always 2 for these patterns, so the branch depends only on
                    // whether text followed the option name. With no text, the next argument is
                    // consumed as the value.
                    if (m_analyse_assembly.Groups.Count == 2 && m_analyse_assembly.Groups[1].Length > 0)
                    {
                        up_cmdline = m_analyse_assembly.Groups[1].Value;
                    }
                    else
                    {
                        // If the option is the last argument, usage goes to standard error and
                        // parsing stops; options already read keep their values.
                        if (!_arg_enum.MoveNext())
                        {
                            Console.Error.WriteLine("-analyse_assembly:<assembly-path-file>");
                            return;
                        }
                        up_cmdline = (string)_arg_enum.Current;
                    }
                    Match m_fragment = parameter_surround.Match(up_cmdline);
                    if (m_fragment.Success && m_fragment.Groups.Count > 0)
                    {
                        assembly_pathfile = m_fragment.Groups[1].Value;
                    }
                }

                Match m_pedumper_output = cmd_PEDumper_Output.Match(up_cmdline);
                if (m_pedumper_output.Success)
                {
                    if (m_pedumper_output.Groups.Count == 2 && m_pedumper_output.Groups[1].Length > 0)
                    {
                        up_cmdline = m_pedumper_output.Groups[1].Value;
                    }
                    else
                    {
                        if (!_arg_enum.MoveNext())
                        {
                            Console.Error.WriteLine("-pedumper_output:<pedumper-output-xml-path-file>");
                            return;
                        }
                        up_cmdline = (string)_arg_enum.Current;
                    }
                    Match m_fragment = parameter_surround.Match(up_cmdline);
                    if (m_fragment.Success && m_fragment.Groups.Count > 0)
                    {
                        pe_dumper_output = m_fragment.Groups[1].Value;
                    }
                }

                Match m_pedotnumper_output = cmd_PEDotNumper_Output.Match(up_cmdline);
                if (m_pedotnumper_output.Success)
                {
                    if (m_pedotnumper_output.Groups.Count == 2 && m_pedotnumper_output.Groups[1].Length > 0)
                    {
                        up_cmdline = m_pedotnumper_output.Groups[1].Value;
                    }
                    else
                    {
                        if (!_arg_enum.MoveNext())
                        {
                            Console.Error.WriteLine("-pedotnumper_output:<pedotnumper-output-xml-path-file>");
                            return;
                        }
                        up_cmdline = (string)_arg_enum.Current;
                    }
                    Match m_fragment = parameter_surround.Match(up_cmdline);
                    if (m_fragment.Success && m_fragment.Groups.Count > 0)
                    {
                        pe_dotnumper_output = m_fragment.Groups[1].Value;
                    }
                }
            }

        }

        /// <summary>
        /// Strips the Win32 extended-length prefix so the path can be combined and opened, e.g.
        /// \\?\C:\data\app.exe becomes C:\data\app.exe. Every occurrence is removed once the path
        /// starts with the prefix; other paths are returned unchanged, and a null path throws.
        /// </summary>
        private static string CleanPath(string inputpath)
        {
            string trimmed_path = @"\\?" + @"\";
            if (inputpath.StartsWith(trimmed_path))
            {
                return inputpath.Replace(trimmed_path, "");
            }
            else
            {
                return inputpath;
            }
        }

        /// <summary>
        /// Streams the input report to the output node by node, copying elements, attributes, text,
        /// comments and processing instructions. It adds .NET analysis for files it identifies as
        /// managed. A File counts as managed when a SourceFile named mscoree.dll (any case) is
        /// followed by an Import of _CorDllMain or _CorExeMain.
        /// </summary>
        private static void DealWithPEDumperOutput()
        {
            // do process saving/overwriting logic
            if (pe_dumper_output != null && pe_dotnumper_output != null && pe_dumper_output == pe_dotnumper_output)
            {
                // The input stays open for reading while output is written, so output goes to a
                // temp file that replaces the input only after both are closed.
                overwriting_file = true;
                pe_dotnumper_output = Path.GetTempFileName();
            }

            Program.Log(String.Format("Starting PEDOtNumper output analysis"));
            DateTime startTime = DateTime.Now;
            string current_dir = null;
            string current_file = null;
            string current_sourcefile = null;
            // read the output back in
            TextReader in_reader = Console.In;
            if (!String.IsNullOrEmpty(pe_dumper_output))
                in_reader = new StreamReader(pe_dumper_output);
            // Skips any text printed ahead of the first '<' (0x3C) so the XML reader starts at
            // markup; Peek returns -1 at end of input.
            while (in_reader.Peek() != 0x3c && in_reader.Peek() != -1)
            {
                in_reader.Read();
            }
            // now read in xml
            XmlReaderSettings xml_reader_settings = new XmlReaderSettings();
            using (XmlReader rdr_xml = XmlReader.Create(in_reader, xml_reader_settings))
            {
                // create the writer
                XmlWriterSettings xml_writer_settings = new XmlWriterSettings();
                xml_writer_settings.Encoding = Encoding.UTF8;
                xml_writer_settings.Indent = true;

                // Without an output path the report goes to standard output, which is why logging
                // uses standard error.
                TextWriter stream = Console.Out;
                
                if (!String.IsNullOrEmpty(pe_dotnumper_output))
                    stream = new StreamWriter(pe_dotnumper_output);

                using (XmlWriter wtr_xml = XmlWriter.Create(stream, xml_writer_settings))
                {

                    // injected_dotnet and mscoree_only are reset at each File start and describe
                    // only the current file. state, current_dir and current_file carry context
                    // from ancestor elements down to nested ones.
                    filter_state state = filter_state.neutral;
                    bool injected_dotnet = false;
                    bool mscoree_only = false;
                    bool finished = false;

                    while (!finished && rdr_xml.Read())
                    {
                        switch (rdr_xml.NodeType)
                        {
                            case XmlNodeType.Element:
                                // An empty <Exports/> has no end tag, so for a managed file the
                                // exports are written here between a new start tag and end tag.
                                // Its attributes are not copied, and for an unmanaged file the
                                // element is dropped from the output.
                                if (rdr_xml.Name == "Exports" && rdr_xml.IsEmptyElement)
                                {
                                    if (injected_dotnet)
                                    {
                                        // this is a managed .Net file so we can analyse the .Net aspects of it
                                        wtr_xml.WriteStartElement(rdr_xml.Name);
                                        try
                                        {
                                            // write out .Net Method Exports
                                            WriteDotNetMethodExports(wtr_xml, Path.Combine(CleanPath(current_dir), current_file));
                                        }
                                        catch (Exception e1)
                                        {
                                            Program.Log(String.Format("Unable to write .Net exports for file: {0}: {1}", current_file, e1.Message));
                                        }
                                        wtr_xml.WriteEndElement();
                                    }
                                }
                                else
                                {
                                    // Every other element is copied with its attributes first. The
                                    // state machine then reads attributes from the reader, which
                                    // is still positioned on this element.
                                    wtr_xml.WriteStartElement(rdr_xml.Name);
                                    if (rdr_xml.HasAttributes)
                                    {
                                        wtr_xml.WriteAttributes(rdr_xml, false);
                                    }
                                    switch (state)
                                    {
                                        case filter_state.neutral:
                                            if (String.Compare(rdr_xml.Name, "Directory") == 0)
                                            {
                                                // Remembered for building the analysed path, e.g.
                                                // Directory path "\\?\C:\apps" and File name "a.dll"
                                                // give C:\apps\a.dll.
                                                current_dir = rdr_xml["path"];
                                                // An empty Directory has no children and no end tag,
                                                // so the state advances only for non-empty elements;
                                                // File works the same way.
                                                if (!rdr_xml.IsEmptyElement)
                                                    state = filter_state.directory;
                                            }
                                            break;
                                        case filter_state.directory:
                                            if (String.Compare(rdr_xml.Name, "File") == 0)
                                            {
                                                mscoree_only = false;
                                                injected_dotnet = false;
                                                current_file = rdr_xml["name"];
                                                if (!rdr_xml.IsEmptyElement)
                                                    state = filter_state.filename;
                                            }
                                            break;
                                        case filter_state.filename:
                                            if (String.Compare(rdr_xml.Name, "SourceFile") == 0)
                                            {
                                                current_sourcefile = rdr_xml["name"];
                                                // checker for msvcrt variations ...
                                                if (current_sourcefile.StartsWith("msvcr", true, System.Globalization.CultureInfo.CurrentCulture))
                                                {
                                                    mscoree_only = true;
                                                    state = filter_state.filename;
                                                }
                                                else if (!mscoree_only &&
                                                         String.Compare(current_sourcefile, "mscoree.dll", true) == 0)
                                                {
                                                    // From here every Import is inspected until Imports
                                                    // closes, including those under later SourceFile
                                                    // elements, because no SourceFile end tag resets the
                                                    // state.
                                                    state = filter_state.sourcefile;
                                                }
                                            }
                                            break;
                                        case filter_state.sourcefile:
                                            if (String.Compare(rdr_xml.Name, "Import", true) == 0)
                                            {
                                                // Entry point names are compared case-sensitively,
                                                // while the element name Import is matched ignoring
                                                // case.
                                                if (String.Compare(rdr_xml["name"], "_CorDllMain", false) == 0 ||
                                                    String.Compare(rdr_xml["name"], "_CorExeMain", false) == 0)
                                                {
                                                    injected_dotnet = true;
                                                }
                                                else if (String.Compare(rdr_xml["name"], "CorBindToRuntimeEx", false) == 0)
                                                {
                                                    // CorBindToRuntimeEx marks the file so that no
                                                    // assembly analysis runs, any pending imports
                                                    // fragment is dropped, and an empty DotNet element
                                                    // is queued for the File's end.
                                                    mscoree_only = true;
                                                    xml_imports_fragment = null;
                                                    xml_dotnet_fragment = "<DotNet />";
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // Empty elements produce no EndElement node, so their end tag
                                    // must be written here; otherwise every later element would
                                    // nest inside them.
                                    if (rdr_xml.IsEmptyElement)
                                    {
                                        wtr_xml.WriteEndElement();
                                    }
                                }
                                break;

                            // Whitespace, CDATA and other node types not listed here are not
                            // copied; the writer's Indent setting lays out the output.
                            case XmlNodeType.Text:
                                wtr_xml.WriteString(rdr_xml.Value);
                                break;

                            case XmlNodeType.ProcessingInstruction:
                            case XmlNodeType.XmlDeclaration:
                                // The input's XML declaration is passed on as a processing
                                // instruction named xml.
                                wtr_xml.WriteProcessingInstruction(rdr_xml.Name, rdr_xml.Value);
                                break;

                            case XmlNodeType.Comment:
                                wtr_xml.WriteComment(rdr_xml.Value);
                                break;

                            case XmlNodeType.EndElement:
                                // For a non-empty Exports, the .NET exports are appended after the
                                // copied children and before the end tag written at the bottom of
                                // this case.
                                if (rdr_xml.Name == "Exports")
                                {
                                    if (injected_dotnet)
                                    {
                                        try
                                        {
                                            WriteDotNetMethodExports(wtr_xml, Path.Combine(CleanPath(current_dir), current_file));
                                        }
                                        catch (Exception e1)
                                        {
                                            Program.Log(String.Format("Unable to write Dot Net Exports for File: {0}: {1}", current_file, e1.Message));
                                        }
                                    }
                                }

                                if (rdr_xml.Name == "Imports")
                                {
                                    // Analysis runs only for managed files not flagged by an msvcr
                                    // source or by CorBindToRuntimeEx. ExecuteAssemblyAnalysis
                                    // writes its fragment straight into the still-open Imports
                                    // element and returns an empty string.
                                    if (injected_dotnet && !mscoree_only)
                                    {
                                        string xml_analysis = ExecuteAssemblyAnalysis(wtr_xml, Path.Combine(CleanPath(current_dir), current_file));
                                        if (xml_analysis.Length > 0)
                                        {
                                            Regex xr = new Regex("(.+)(<DotNet.+/DotNet>)");
                                            Match dn_elements_match = xr.Match(xml_analysis);
                                            if (dn_elements_match.Success)
                                            {
                                                xml_imports_fragment = dn_elements_match.Groups[1].Value;
                                                xml_dotnet_fragment = dn_elements_match.Groups[2].Value;
                                            }
                                        }
                                    }
                                    // Leaving Imports returns to the filename state, so SourceFile
                                    // checks start again for any later Imports in the same File.
                                    state = filter_state.filename;

                                    // A queued imports fragment is written as raw XML and cleared
                                    // so it cannot carry over into the next file.
                                    if (!String.IsNullOrEmpty(xml_imports_fragment))
                                    {
                                        wtr_xml.WriteRaw(xml_imports_fragment);
                                        xml_imports_fragment = null;
                                    }
                                }

                                // End tags walk the state back up: File returns to directory, and
                                // Directory returns to neutral.
                                switch (state)
                                {
                                    case filter_state.directory:
                                        if (String.Compare(rdr_xml.Name, "Directory") == 0)
                                        {
                                            state = filter_state.neutral;
                                        }
                                        break;
                                    case filter_state.filename:
                                        if (String.Compare(rdr_xml.Name, "File") == 0)
                                        {
                                            state = filter_state.directory;
                                            // The queued DotNet fragment becomes the File's last
                                            // child, just before its end tag is written at the
                                            // bottom of this case.
                                            if (xml_dotnet_fragment != null)
                                            {
                                                wtr_xml.WriteRaw(xml_dotnet_fragment);
                                                xml_dotnet_fragment = null;
                                            }
                                            // The file is deleted only after everything for it has
                                            // been written; a failed delete is logged and the pass
                                            // continues.
                                            if (delete_files)
                                            {
                                                string path_file = Path.Combine(CleanPath(current_dir), current_file);

                                                try
                                                {
                                                    Program.Log(String.Format("Cleaning up file [{0}]", path_file));
                                                    File.Delete(path_file);
                                                }
                                                catch (Exception)
                                                {
                                                    Program.Log(String.Format("Couldn't delete file [{0}] ... skipping", path_file));
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                // Once the FileAnalyserResults element closes, reading stops, so
                                // anything after it in the input is not read. Its own end tag is
                                // still written below.
                                if (rdr_xml.Name == "FileAnalyserResults")
                                {
                                    finished = true;
                                }
                                // Each EndElement closes the start tag written for it earlier. The
                                // empty-Exports case writes its own end tag and produces no
                                // EndElement node.
                                wtr_xml.WriteEndElement();
                                break;
                        }
                    }
                }
                stream.Close();
            }
            in_reader.Close();
            TimeSpan duration = DateTime.Now - startTime;
            Program.Log(String.Format("Completed analysis in {0} seconds", duration.TotalSeconds));

            // The original input is replaced only after the temp output is complete and both files
            // are closed.
            if (overwriting_file)
            {
                File.Delete(pe_dumper_output);
                File.Move(pe_dotnumper_output, pe_dumper_output);
            }
        }

        /// <summary>
        /// Buffers AnalyseAssembly's output in a StringBuilder through a writer set to
        /// ConformanceLevel.Fragment, which allows several top-level elements, then copies it raw
        /// into xml_writer. The copy happens only after AnalyseAssembly returns, so a failed
        /// analysis writes nothing for the file; the error and stack trace are logged. The returned
        /// string is always empty.
        /// </summary>
        private static string ExecuteAssemblyAnalysis(XmlWriter xml_writer, string pathfile)
        {
            try
            {
                StringBuilder buffered = new StringBuilder();
                XmlWriterSettings fragment_settings = new XmlWriterSettings();
                fragment_settings.ConformanceLevel = ConformanceLevel.Fragment;
                using (XmlWriter fragment_writer = XmlWriter.Create(buffered, fragment_settings))
                {
                    AnalyseAssembly(fragment_writer, pathfile);
                }
                xml_writer.WriteRaw(buffered.ToString());
            }
            catch (Exception e)
            {
                Program.Log(string.Format("Failed to analyse assembly: {0}: {1}: {2}", pathfile, e.Message, e.StackTrace));
            }
            return String.Empty;
        }

        /// <summary>
        /// Runs this same executable as a child process with -analyse_assembly:"&lt;path&gt;" and
        /// returns what the child printed to standard output. The file is first opened once for
        /// reading to test access; a file that cannot be opened yields an empty string and no child
        /// is started.
        /// </summary>
        private static string SpawnChildProcessAnalyseAssembly(string pathfile)
        {
            Program.Log(string.Format("analysing [{0}]", pathfile));
            // xml_imports_fragment is shared with the output event handler, and it starts empty so
            // lines from an earlier child are not carried over.
            xml_imports_fragment = String.Empty;
            try
            {
                using (File.Open(pathfile, FileMode.Open, FileAccess.Read))
                {
                }
                // if we can't open it then we will probably not be able to manage it .... so skip it
            }
            catch (Exception)
            {
                return string.Empty;
            }


            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Assembly.GetExecutingAssembly().Location;
            psi.Arguments = string.Format("-analyse_assembly:\"{0}\"", pathfile);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.StandardOutputEncoding = UTF8Encoding.UTF8;
            // Both streams are redirected and read asynchronously, so neither pipe can fill up and
            // block the child while it runs; standard output is decoded as UTF-8.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            Process process = new Process();
            process.OutputDataReceived += new DataReceivedEventHandler(ExecuteAssemblyAnalysis_DataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
            process.StartInfo = psi;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous readers to reach end
            // of stream, so the fragment is complete when it is returned. The log line shows the
            // Milliseconds component of the child's processor time.
            process.WaitForExit();
            Program.Log(string.Format("analysed [{0}] in {1} ms", pathfile, process.TotalProcessorTime.Milliseconds));
            return xml_imports_fragment;
        }

        /// <summary>
        /// e.Data is null when the stream closes; every other line is appended to the shared
        /// fragment with no separator.
        /// </summary>
        static void ExecuteAssemblyAnalysis_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // because we can't use async await ... so just join on the line that is escaping as it may include carriage returns and new lines
            if (e.Data != null)
            {
                xml_imports_fragment += e.Data;
            }
        }

        /// <summary>
        /// Forwards the child's diagnostics to this process's standard error.
        /// </summary>
        static void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                Program.Log(e.Data);
            }
        }


        /// <summary>
        /// Linear search by full name over the types collected from the current assembly. It
        /// returns null for base types defined in another assembly or nested more than one level
        /// deep.
        /// </summary>
        private static TypeDefinition FindBaseClass(string typedeffullname)
        {
            foreach (TypeDefinition td in liBaseRefList)
            {
                if (td.FullName == typedeffullname)
                {
                    return td;
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers every non-private method of each top-level type and its direct nested types into
        /// liExports. For a top-level type whose base class is defined in this assembly, the base's
        /// non-private methods are also added as new MethodDefinitions named "Derived::Method" with
        /// the base method's return type. Only the direct base is followed, and nested types get no
        /// inherited entries.
        /// </summary>
        private static void BuildMethodExports(string pathfile)
        {
            liExports.Clear();
            liBaseRefList.Clear();
            AssemblyDefinition assemdef;
            assemdef = AssemblyDefinition.ReadAssembly(pathfile);
            foreach (ModuleDefinition module in assemdef.Modules)
            {
                foreach (TypeDefinition td in module.Types)
                {
                    // This first pass indexes every candidate base type before any lookup, so a
                    // base declared after its derived type is still found.
                    liBaseRefList.Add(td);

                    if (td.HasNestedTypes)
                    {
                        foreach (TypeDefinition ntd in td.NestedTypes)
                        {
                            liBaseRefList.Add(ntd);
                        }
                    }
                }
            }
            foreach (ModuleDefinition module in assemdef.Modules)
            {
                foreach (TypeDefinition td in module.Types)
                {
                    if (td.BaseType != null)
                    {
                        // Types with no base type, or deriving directly from System.Object, add no
                        // inherited methods.
                        if (td.BaseType.FullName != "System.Object")
                        {
                            TypeDefinition tdbase = FindBaseClass(td.BaseType.FullName);
                            if (tdbase != null)
                            {
                                foreach (MethodDefinition md in tdbase.Methods)
                                {
                                    // Only IsPrivate is tested, so internal and protected base
                                    // methods are kept.
                                    if (md.IsPrivate) continue;
                                    {
                                        // The synthetic method has no declaring type, so its name
                                        // carries the derived type: base method Draw inherited by
                                        // Ns.Circle gives the name "Ns.Circle::Draw". No
                                        // parameters are copied.
                                        MethodDefinition exportmethod = new MethodDefinition(td.FullName + "::" + md.Name, Mono.Cecil.MethodAttributes.Public, md.ReturnType);
                                        liExports.Add(exportmethod);
                                    }
                                }
                            }
                        }
                    }
                    foreach (MethodDefinition md in td.Methods)
                    {
                        if (md.IsPrivate) continue;
                        liExports.Add(md);
                    }
                    if (td.HasNestedTypes)
                    {
                        foreach (TypeDefinition ntd in td.NestedTypes)
                        {
                            foreach (MethodDefinition md in ntd.Methods)
                            {
                                if (md.IsPrivate) continue;
                                liExports.Add(md);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds item only if no equal string is present. The scan is linear, so building a list of
        /// n names costs O(n²) comparisons.
        /// </summary>
        private static void AddUnique(List<string> itemlist, string item)
        {
            bool contained = false;

            foreach (string a in itemlist)
            {
                if (a == item) contained = true;
            }
            if (!contained)
            {
                itemlist.Add(item);
            }
        }


        /// <summary>
        /// True when any recorded call has exactly this signature, compared with culture-invariant
        /// rules.
        /// </summary>
        private static bool ContainsSignature(List<DotNetMethodCallInfo> itemlist, string item)
        {
            foreach (DotNetMethodCallInfo dnmc in itemlist)
            {
                if (dnmc.MethodCall.Equals(item, StringComparison.InvariantCulture))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Records call, callvirt, calli and newobj instructions whose target is not defined in the
        /// main module, keeping the first occurrence of each signature that passes the exclusion
        /// filter. Methods of every type, nested ones included, are collected first, so calls
        /// between the assembly's own methods are skipped. For operand text such as "System.Void
        /// System.Console::WriteLine(System.String)", typedef is "System.Console" and methoddef is
        /// "WriteLine(System.String)".
        /// </summary>
        private static void BuildOutgoingMethodCalls(string pathfile)
        {
            AssemblyDefinition assemdef;
            assemdef = AssemblyDefinition.ReadAssembly(pathfile);
            List<string> managed = new List<string>();
            outgoingcalls.Clear();
            foreach (TypeDefinition td in assemdef.MainModule.GetTypes())
            {
                foreach (MethodDefinition md in td.Methods)
                {
                    AddUnique(managed, md.FullName);
                }
            }
            foreach (TypeDefinition td in assemdef.MainModule.GetTypes())
            {
                foreach (MethodDefinition md in td.Methods)
                {
                    // Methods without a body, such as abstract or extern ones, have a null Body
                    // and are skipped.
                    Mono.Cecil.Cil.MethodBody mb = md.Body;

                    if (mb != null)
                    {
                        foreach (Mono.Cecil.Cil.Instruction ins in mb.Instructions)
                        {
                            if (ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt || ins.OpCode.Code == Code.Calli || ins.OpCode.Code == Code.Newobj)
                            {
                                if (ins.Operand != null)
                                {
                                    string methodname = ins.Operand.ToString();

                                    if (managed.Contains(methodname) == false)
                                    {
                                        // Operands with no space, or whose second part has no
                                        // "::", are skipped.
                                        string[] callfactors = methodname.Split(new string[] { " " }, StringSplitOptions.None);
                                        if (callfactors != null && callfactors.Length > 1)
                                        {
                                            string calltype = callfactors[0];
                                            string callsig = callfactors[1];
                                            string[] typefactors = callsig.Split(new string[] { "::" }, StringSplitOptions.None);
                                            if (typefactors != null && typefactors.Length > 1)
                                            {
                                                string typedef = typefactors[0];
                                                string methoddef = typefactors[1];
                                                // Filters are matched against the type and the
                                                // method separately. The duplicate check means a
                                                // string argument is taken only from the first call
                                                // site of each signature.
                                                if(!RequiresMethodSourceFilter(typedef) && !RequiresMethodFilter(methoddef) && !ContainsSignature(outgoingcalls, callsig))
                                                {
                                                    // A string literal found just before the call is
                                                    // stored as parameter 0.
                                                    string filename = FindStringArgMethodIL(ins);
                                                    DotNetMethodCallInfo dnm = (filename != null) ? new DotNetMethodCallInfo(callsig, new DotNetStringArgument() { Value = filename }) : new DotNetMethodCallInfo(callsig);

                                                    outgoingcalls.Add(dnm);
                                                }
                                            }
                                        }
									}
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks back from a call for a string literal that was the last value pushed before it.
        /// Two IL shapes are recognised: ldstr "x"; call, and ldstr "x"; stloc; ldloc (or ldloca);
        /// call. For File.Exists("a.txt") the first shape returns "a.txt". A call whose last pushed
        /// argument is an integer returns null, because the instruction before it is not ldstr.
        /// </summary>
        private static string FindStringArgMethodIL(Instruction ins)
        {
            if (ins.Previous != null)
            {
                if (ins.Previous.OpCode.Code == Code.Ldstr)
                {
                    if (ins.Previous.Operand is string)
                    {
                        return ins.Previous.Operand.ToString();
                    }
                }
                int[] ldloc_codes = { (int)Code.Ldloc_0, (int)Code.Ldloc_1, (int)Code.Ldloc_2, (int)Code.Ldloc_3, (int)Code.Ldloc_S, (int)Code.Ldloca_S, (int)Code.Ldloca, (int)Code.Ldloc };
                int[] stloc_codes = { (int)Code.Stloc, (int)Code.Stloc_0, (int)Code.Stloc_1, (int)Code.Stloc_2, (int)Code.Stloc_3, (int)Code.Stloc_S };
                if (ins.Previous != null)
                {
                    if (Array.IndexOf(ldloc_codes, (int)ins.Previous.OpCode.Code) > -1)
                    {
                        if (ins.Previous.Previous != null)
                        {
                            if (ins.Previous.Previous.Previous != null)
                            {
                                // The third instruction back is accepted if its operand is a
                                // string, which in IL means an ldstr.
                                if (ins.Previous.Previous.Previous.Operand is string)
                                {
                                    if (Array.IndexOf(stloc_codes, (int)ins.Previous.Previous.OpCode.Code) > -1)
                                    {
                                        return ins.Previous.Previous.Previous.Operand.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True when any excluded source occurs anywhere in methodsource, ignoring case. An entry
        /// "system.io" excludes both "System.IO.File" and "MySystem.IOHelpers"; an empty entry
        /// would match every source.
        /// </summary>
        private static bool RequiresMethodSourceFilter(string methodsource)
        {
            bool source_excluded = false;
            foreach (string exclmethodsource in exclusionfilter.ExcludedMethodSources)
            {
                if (methodsource.ToUpper().Contains(exclmethodsource.ToUpper()))
                {
                    source_excluded = true;
                    break;
                }
            }
            return source_excluded;
        }

        /// <summary>
        /// Same case-insensitive substring test applied to the method part. That part still
        /// includes the parameter list, so an entry can also match parameter type names.
        /// </summary>
        private static bool RequiresMethodFilter(string methodname)
        {
            bool method_excluded = false;

            foreach (string exclmethod in exclusionfilter.ExcludedMethods)
            {
                if (methodname.ToUpper().Contains(exclmethod.ToUpper()))
                {
                    method_excluded = true;
                    break;
                }
            }
            return method_excluded;
        }

        /// <summary>
        /// Removes at most one leading '@' or '_' and one trailing '_' or '@'. For example,
        /// "_Init@" becomes "Init" and "__x" becomes "_x"; a null input throws.
        /// </summary>
        private static string CleanString(string inputstring)
        {
            string cleanstring = inputstring;
            if (cleanstring.StartsWith("@") || cleanstring.StartsWith("_"))
            {
                cleanstring = cleanstring.Substring(1);
            }
            if (cleanstring.EndsWith("_") || cleanstring.EndsWith("@"))
            {
                cleanstring = cleanstring.Substring(0, cleanstring.Length - 1);
            }

            return cleanstring;

        }

        /// <summary>
        /// Cuts the text from the first '&lt;' through the first '&gt;' when both occur, e.g.
        /// "System.Collections.Generic.List`1&lt;System.String&gt;" becomes
        /// "System.Collections.Generic.List`1". Strings without both characters are returned
        /// unchanged.
        /// </summary>
        public static string StripGenericTypeRef(string methodname)
        {
            if (methodname.Contains("<") && methodname.Contains(">"))
            {
                int open_marker = methodname.IndexOf("<");
                int close_marker = methodname.IndexOf(">");

                return methodname.Substring(0, open_marker) + methodname.Substring(close_marker + 1);
            }
            return methodname;
        }

        /// <summary>
        /// Writes one raw ExposedMethod element for each export that passes the filters, splitting
        /// the method's text at "::". For text such as "System.Void Ns.Circle::Draw()", name is
        /// "Draw()" and method_source is "Ns.Circle", the last space-separated token before "::". A
        /// failure on one method is logged and the rest are still written; failures while loading
        /// the assembly propagate to the caller.
        /// </summary>
        private static void WriteDotNetMethodExports(XmlWriter xml_writer, string path_file)
        {
            Program.Log(String.Format("Writing .Net exports for file: {0}", path_file));
            BuildMethodExports(path_file);

            foreach (MethodDefinition md in liExports)
            {
                String fullname = md.ToString();
                string user_param = "";
                string user_method = "";
                string user_source = "";
                
                try
                {
                    string[] signature_parts = fullname.Split(new string[] { "::" }, StringSplitOptions.None);
                    // Text that does not split into exactly two parts leaves the name and source
                    // empty.
                    if (signature_parts != null && signature_parts.Length == 2)
                    {
                        user_param = signature_parts[0];
                        user_method = signature_parts[1];
                    }
                    if (user_param.Contains(" "))
                    {
                        string[] source_params = user_param.Split(new string[] { " " }, StringSplitOptions.None);
                        user_source = source_params[source_params.Length - 1];
                    }
                    if (!RequiresMethodSourceFilter(user_source) && !RequiresMethodFilter(user_method))
                    {
                        if (CheckXmlString(user_method))
                        {
                            // The element is written as raw text, so values pass through
                            // XmlEscape, and CheckXmlString has already rejected characters that
                            // cannot appear here. Each element is followed by a newline.
                            xml_writer.WriteRaw(@"<ExposedMethod name=""" + XmlEscape(CleanString(user_method)) + @""" method_source=""" + XmlEscape(CleanString(user_source)) + @""" />" + Environment.NewLine);
                        }
                    }
                }
                catch (Exception e)
                {
                    Program.Log(e.Message);
                }
            }
        }

        /// <summary>
        /// Writes into the given writer in this order: MethodCall elements, referenced
        /// assemblies, native imports, then the DotNet element with the packed assembly info and
        /// config.
        /// </summary>
        private static void AnalyseAssembly(XmlWriter xml_writer, string pathfile)
        {
            Program.Log(String.Format("Writing .Net imports for file: {0}", pathfile));

            // Fills outgoingcalls, which the loop below reads.
            BuildOutgoingMethodCalls(pathfile);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.Indent = true;

            settings.IndentChars = String.Empty;

            // AttributeSnapshot supplies the referenced assemblies, native imports, GAC flag and
            // serialised assembly info written below.
            AttributeSnapshot assinfo = new AttributeSnapshot(pathfile);

            foreach (DotNetMethodCallInfo dnm in outgoingcalls)
            {
                string[] mcallsig = dnm.MethodCall.Split(new string[] { "::" }, StringSplitOptions.None); 
                if (mcallsig.Length > 1)
                {
                    string method_source = mcallsig[0];
                    string method_name = mcallsig[1];
                    // Call sources containing '[' or ']' are left out. Names and sources lose
                    // their first generic argument list and one edge '@' or '_', so a source such
                    // as "System.Collections.Generic.List`1<System.Int32>" is written as
                    // "System.Collections.Generic.List`1".
                    if (!method_source.Contains("[") && !method_source.Contains("]") && CheckXmlString(method_name))
                    {
                        xml_writer.WriteStartElement("MethodCall" );
                        xml_writer.WriteAttributeString("name", CleanString(StripGenericTypeRef(method_name)));
                        xml_writer.WriteAttributeString("method_source", CleanString(StripGenericTypeRef(method_source)));
                        int index = -1;
                        foreach (BriveTor.ASM.Tools.PEDotNumper.MethodParams.DotNetArgumentBase dna in dnm.Parameters)
                        {
                            xml_writer.WriteStartElement("parameter");
                            // index starts at -1 and is pre-incremented, so parameter indices
                            // begin at 0.
                            xml_writer.WriteAttributeString("index", (++index).ToString());
                            xml_writer.WriteAttributeString("type", dna.GetParamType());
                            xml_writer.WriteValue(dna.GetValueString());
                            xml_writer.WriteEndElement();
                        }
                        xml_writer.WriteEndElement();
                    }
                }

            }

            if (assinfo.HasManagedReferences)
            {
                foreach (AssemblyNameReference anr in assinfo.ManagedReferences)
                {
                    if (!String.IsNullOrEmpty(anr.FullName))
                    {
                        xml_writer.WriteStartElement("SourceFile");
                        xml_writer.WriteAttributeString("full_name", anr.FullName);
                        xml_writer.WriteAttributeString("name", anr.Name);
                        // version_compat is 1 when the reference is not side-by-side compatible
                        // and 0 otherwise; cpu_arch is always 0.
                        string sidecompatstring = "0";
                        if (!anr.IsSideBySideCompatible)
                        {
                            sidecompatstring = "1";
                        }
                        else
                        {
                            sidecompatstring = "0";
                        }
                        xml_writer.WriteAttributeString("version_compat", sidecompatstring); 
                        xml_writer.WriteAttributeString("cpu_arch", "0");
                        xml_writer.WriteEndElement();
                    }
                }
            }
            // Native imports are grouped by library name. Each library becomes a SourceFile with
            // one Import per named entry point; ordinal is fixed at -1 and the boolean flags are
            // written as 1 or 0.
            foreach(KeyValuePair<string, List<BriveTor.ASM.Tools.PEDotNumper.AttributeSnapshot.ImportedFunction>> lki in assinfo.UnmanagedReferences)
            {
                if (!String.IsNullOrEmpty(lki.Key))
                {
                    xml_writer.WriteStartElement("SourceFile");
                    xml_writer.WriteAttributeString("name", lki.Key);
                    foreach (BriveTor.ASM.Tools.PEDotNumper.AttributeSnapshot.ImportedFunction impf in lki.Value)
                    {
                        if (!String.IsNullOrEmpty(impf._entry_point))
                        {
                            xml_writer.WriteStartElement("Import");
                            xml_writer.WriteAttributeString("name", impf._entry_point);
                            xml_writer.WriteAttributeString("ordinal", "-1");
                            // char_set is written as the numeric value of the stored character
                            // set.
                            xml_writer.WriteAttributeString("char_set", ((int)impf._char_set).ToString());
                            xml_writer.WriteAttributeString("exact_spelling", impf._exact_spelling ? "1" : "0");
                            xml_writer.WriteAttributeString("best_fit_mapping", impf._best_fit_mapping ? "1" : "0");
                            xml_writer.WriteEndElement();
                        }
                    }
                    xml_writer.WriteEndElement();
                }
            }
            // The DotNet element comes last. It holds from_gac, the serialised assembly info as
            // base64 and, when present, the assembly's config file.
            xml_writer.WriteStartElement("DotNet");
            xml_writer.WriteAttributeString("from_gac", assinfo.FromGAC ? "1" : "0");
            xml_writer.WriteStartElement("Assembly");
            byte[] serialised_assembly_info = assinfo.SerialiseAssemblyInfo();
            xml_writer.WriteBase64(serialised_assembly_info, 0, serialised_assembly_info.Length);
            xml_writer.WriteEndElement();

            // The config is looked up beside the assembly as <path>.config, e.g. app.exe.config.
            string config_pathfile = String.Format("{0}.config", pathfile);
            if (System.IO.File.Exists(config_pathfile))
            {
                xml_writer.WriteStartElement("ConfigFile");
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the config are not
                // fetched while loading.
                xmldoc.XmlResolver = null;
                xmldoc.Load(config_pathfile);
                // The config's root element is written as escaped text rather than as child
                // elements, so the output holds it as a string.
                xml_writer.WriteString(xmldoc.DocumentElement.OuterXml);
                xml_writer.WriteEndElement();
            }
            xml_writer.WriteEndElement();

        }


        /// <summary>
        /// Escapes text by assigning it as element content and reading back the markup: &amp;, &lt;
        /// and &gt; become entities, while quotes are left unchanged.
        /// </summary>
        private static string XmlEscape(string unescaped)
        {
            XmlDocument doc = new XmlDocument();
            var node = doc.CreateElement("root");
            node.InnerText = unescaped;
            return node.InnerXml;
            
        }

        /// <summary>
        /// Accepts only tab, LF, CR, 0x20–0xD7FF and 0xE000–0xFFFD, and also rejects '"'. Null is
        /// rejected and an empty string passes. Surrogate halves fall outside both ranges, so any
        /// character above U+FFFF fails.
        /// </summary>
        public static bool CheckXmlString(string xmlstring)
        {
            if (xmlstring == null) return false;

            for (int i = 0; i < xmlstring.Length; ++i)
            {
                char c = xmlstring[i];
                if (!((c >= 0x0020 && c <= 0xD7FF) ||
                      (c >= 0xE000 && c <= 0xFFFD) ||
                      c == 0x0009 || 
                      c == 0x000A || 
                      c == 0x000D) ||
                    c == 0x0022 || // problem with non escaped double quote
                    c == 0x0006)
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// All diagnostics go to standard error, leaving standard output free for the XML report
        /// and for child output read by SpawnChildProcessAnalyseAssembly.
        /// </summary>
        private static void Log(string msg)
        {
            Console.Error.WriteLine(msg);
        }
    }
}
