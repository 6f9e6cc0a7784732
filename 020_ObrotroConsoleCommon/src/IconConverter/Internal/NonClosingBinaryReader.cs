using System.IO;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    /// <summary>A BinaryReader whose disposal leaves the underlying stream open.</summary>
    internal sealed class NonClosingBinaryReader : BinaryReader
    {
        public NonClosingBinaryReader(Stream stream)
            : base(stream, System.Text.Encoding.UTF8, true)
        {
        }
    }
}
