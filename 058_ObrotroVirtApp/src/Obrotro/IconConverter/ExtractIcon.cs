using System.Collections.Generic;
using System.IO;
using Obrotro.Console.Common.IconConverter;

namespace Obrotro.IconConverter
{
    /// <summary>The icons of an EXE/DLL, ICL or ICO, each as the bytes of an ICO file (read by 020's IconExtractor).</summary>
    public static class ExtractIcon
    {
        public static IList<byte[]> FromStream(Stream stream, int[] indexes)
        {
            return IconExtractor.ExtractIcons(stream, indexes);
        }

        public static IList<byte[]> FromFile(string path, int[] indexes)
        {
            using (var stream = File.OpenRead(path))
            {
                return IconExtractor.ExtractIcons(stream, indexes);
            }
        }
    }
}
