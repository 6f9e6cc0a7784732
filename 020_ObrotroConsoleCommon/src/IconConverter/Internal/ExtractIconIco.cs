/*
 * Turns an ICO or PN icon stream into a single .ico byte image by parsing it from the start with
 * IconDir.FromStream and writing it back out.
 */
using System.Collections.Generic;
using System.IO;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    internal static class ExtractIconIco
    {
        public static IList<byte[]> FromIcoStream(BinaryReader reader)
        {
            reader.BaseStream.Position = 0;

            var iconDir = IconDir.FromStream(reader.BaseStream);

            using (var ms = new MemoryStream())
            {
                iconDir.ConvertToIco(ms);
                return new List<byte[]> { ms.ToArray() };
            }
        }
    }
}
