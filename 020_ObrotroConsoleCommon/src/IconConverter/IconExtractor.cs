using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.Console.Common.IconConverter.Internal;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common.IconConverter
{
    /// <summary>The icons of an EXE/DLL, an ICL or an ICO, each as the bytes of an ICO file.</summary>
    public static class IconExtractor
    {
        public static IList<byte[]> ExtractIcons(Stream stream, params int[] indexes)
        {
            using (var reader = new NonClosingBinaryReader(stream))
            {
                stream.Position = 0;
                if (stream.Length > 0x40 && reader.ReadUInt16() == 0x5A4D) // "MZ"
                {
                    stream.Position = 0x3C;
                    stream.Position = reader.ReadInt32();
                    var signature = reader.ReadUInt16();
                    if (signature == 0x454E) // "NE": an icon library, read from just after its signature
                        return ExtractIconIcl.FromIclStream(reader);
                    if (signature == 0x4550 && reader.ReadUInt16() == 0) // "PE\0\0": read from its file header
                        return ExtractIconExe.FromExeStream(reader, indexes);
                    throw new FormatException(CommonResources.NotIcoFormat);
                }

                return ExtractIconIco.FromIcoStream(reader);
            }
        }
    }
}
