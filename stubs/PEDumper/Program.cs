// Stand-in for PEDumper.exe, the native PE import dumper that is not in the tree. MsiXMLCreator
// starts it with the FileDetails.xml path (the VDA plug-in pipes that XML on standard input) and
// keeps its standard output. For each Directory/File listed it writes the file's import table as
// FileAnalyserResults/Directory/File/Imports/SourceFile/Import, the layout pedotnumper reads.
// Native exports are not read: each PE file gets an empty Exports element.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace PEDumper
{
    static class Program
    {
        static int Main(string[] args)
        {
            var details = new XmlDocument();
            using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
                details.Load(input);

            using (var xml = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
            {
                xml.WriteStartElement("FileAnalyserResults");
                foreach (XmlElement dir in details.SelectNodes("//Directory"))
                {
                    string path = dir.GetAttribute("path");
                    xml.WriteStartElement("Directory");
                    xml.WriteAttributeString("path", path);
                    foreach (XmlElement file in dir.SelectNodes("File"))
                    {
                        string name = file.GetAttribute("name");
                        xml.WriteStartElement("File");
                        xml.WriteAttributeString("name", name);
                        // MsiXMLCreator's paths end in a backslash and take the name after it. Under
                        // Mono its names keep their whole backslash path, of which the last part is
                        // the file name.
                        string at = path.EndsWith("\\") ? path + name.Substring(name.LastIndexOf('\\') + 1) : Path.Combine(path, name);
                        try { WriteImports(xml, File.ReadAllBytes(at)); }
                        catch (Exception e) { Console.Error.WriteLine("{0}: {1}", name, e.Message); }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            Console.Out.WriteLine();
            return 0;
        }

        /// <summary>
        /// Reads the PE32/PE32+ import directory; a file that is not a PE image gets no elements.
        /// </summary>
        static void WriteImports(XmlWriter xml, byte[] pe)
        {
            if (pe.Length < 0x40 || pe[0] != 'M' || pe[1] != 'Z')
                return;
            int nt = BitConverter.ToInt32(pe, 0x3C);
            if (BitConverter.ToUInt32(pe, nt) != 0x4550)
                return;
            int sections = BitConverter.ToUInt16(pe, nt + 6);
            int optional = nt + 24;
            bool pe64 = BitConverter.ToUInt16(pe, optional) == 0x20B;
            int sectionTable = optional + BitConverter.ToUInt16(pe, nt + 20);
            Func<long, int> offset = rva =>
            {
                for (int i = 0; i < sections; i++)
                {
                    int s = sectionTable + i * 40;
                    uint va = BitConverter.ToUInt32(pe, s + 12), size = Math.Max(BitConverter.ToUInt32(pe, s + 8), BitConverter.ToUInt32(pe, s + 16));
                    if (rva >= va && rva < va + size)
                        return (int)(rva - va + BitConverter.ToUInt32(pe, s + 20));
                }
                throw new InvalidDataException("RVA outside the sections");
            };
            Func<int, string> text = at => { int end = at; while (pe[end] != 0) end++; return Encoding.ASCII.GetString(pe, at, end - at); };

            xml.WriteStartElement("Imports");
            uint importRva = BitConverter.ToUInt32(pe, optional + (pe64 ? 112 : 96) + 8);
            for (int d = importRva == 0 ? -1 : offset(importRva); d >= 0 && BitConverter.ToUInt32(pe, d + 12) != 0; d += 20)
            {
                xml.WriteStartElement("SourceFile");
                xml.WriteAttributeString("name", text(offset(BitConverter.ToUInt32(pe, d + 12))));
                uint thunks = BitConverter.ToUInt32(pe, d) != 0 ? BitConverter.ToUInt32(pe, d) : BitConverter.ToUInt32(pe, d + 16);
                for (int t = offset(thunks); ; t += pe64 ? 8 : 4)
                {
                    ulong entry = pe64 ? BitConverter.ToUInt64(pe, t) : BitConverter.ToUInt32(pe, t);
                    if (entry == 0)
                        break;
                    xml.WriteStartElement("Import");
                    if ((entry & (pe64 ? 1UL << 63 : 1UL << 31)) != 0)
                        xml.WriteAttributeString("ordinal", (entry & 0xFFFF).ToString());
                    else
                        xml.WriteAttributeString("name", text(offset((long)(entry & 0x7FFFFFFF)) + 2));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.WriteStartElement("Exports");
            xml.WriteEndElement();
        }
    }
}
