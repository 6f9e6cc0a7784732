using System.IO;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    /// <summary>A BinaryWriter whose disposal leaves the underlying stream open.</summary>
    internal sealed class NonClosingBinaryWriter : BinaryWriter
    {
        public NonClosingBinaryWriter(Stream stream)
            : base(stream, System.Text.Encoding.UTF8, true)
        {
        }
    }
}
