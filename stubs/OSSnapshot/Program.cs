// Stand-in for OSSnapshot.exe, the native tool (not in the tree) that snapshots the operating system's files into
// an MSI for the AppDisk plug-in (052): "OSSnapshot.exe -cfg:<config.xml> -out:<OSSnapshot.msi>". The folders to
// snapshot are the Directory elements of the config (<OSSnapshot><Directory path="..."/></OSSnapshot>). It writes
// - <out>: the snapshot's file table, a File row (Directory, Name, Size, Version) per file under those folders, as
//   XML: there is no Windows Installer database engine here to write an MSI database with;
// - <out>_pedumper.xml: the PE files of the snapshot (.dll, .exe) as the Directory/File list that PEDumper reads.
// It returns 0, or 1 with a message when its arguments or config are missing.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

namespace OSSnapshot
{
    static class Program
    {
        static int Main(string[] args)
        {
            string config = Value(args, "-cfg:"), output = Value(args, "-out:");
            if (config == null || output == null || !File.Exists(config))
            {
                Console.Error.WriteLine("usage: OSSnapshot.exe -cfg:<config.xml> -out:<snapshot.msi> (the config must exist)");
                return 1;
            }

            var cfg = new XmlDocument();
            cfg.Load(config);
            var settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter table = XmlWriter.Create(output, settings), pe = XmlWriter.Create(output + "_pedumper.xml", settings))
            {
                table.WriteStartElement("OSSnapshot");
                pe.WriteStartElement("BriveTor");
                pe.WriteStartElement("FileLocations");
                foreach (XmlElement root in cfg.SelectNodes("//Directory"))
                {
                    string top = root.GetAttribute("path");
                    foreach (string dir in new[] { top }.Concat(Directory.EnumerateDirectories(top, "*", SearchOption.AllDirectories)))
                    {
                        pe.WriteStartElement("Directory");
                        pe.WriteAttributeString("path", dir);
                        foreach (var file in new DirectoryInfo(dir).EnumerateFiles())
                        {
                            table.WriteStartElement("File");
                            table.WriteAttributeString("Directory", dir);
                            table.WriteAttributeString("Name", file.Name);
                            table.WriteAttributeString("Size", file.Length.ToString());
                            table.WriteAttributeString("Version", FileVersionInfo.GetVersionInfo(file.FullName).FileVersion ?? string.Empty);
                            table.WriteEndElement();
                            if (file.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) || file.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                pe.WriteStartElement("File");
                                pe.WriteAttributeString("name", file.Name);
                                pe.WriteEndElement();
                            }
                        }

                        pe.WriteEndElement();
                    }
                }
            }

            return 0;
        }

        static string Value(string[] args, string name)
        {
            string arg = args.FirstOrDefault(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            return arg == null ? null : arg.Substring(name.Length).Trim('"');
        }
    }
}
