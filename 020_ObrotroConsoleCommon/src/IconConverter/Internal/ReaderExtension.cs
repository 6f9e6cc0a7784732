/*
 * Adds absolute and relative positioning helpers to BinaryReader that act directly on the base
 * stream's Position, so the stream must be seekable.
 */
using System.IO;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    internal static class ReaderExtension
    {
        public static long Position(this BinaryReader reader)
        {
            return reader.BaseStream.Position;
        }

        public static void MoveTo(this BinaryReader reader, long position)
        {
            reader.BaseStream.Position = position;
        }

        public static void Skip(this BinaryReader reader, int numBytes)
        {
            reader.BaseStream.Position += numBytes;
        }
    }
}
