/*
 * Describes one 16-byte ICO directory entry: image size, bits per pixel, byte count and image
 * offset. ReadFromStream parses an entry, and AddToStream writes one back using the offset the
 * caller passes in.
 */
using System;
using System.Drawing;
using System.IO;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    internal sealed class IconDirEntry
    {
        public const int Size = 0x10; /* sizeof(ICONDIRENTRY) = 16 */


        public IconDirEntry(Size imageSize, short bpp, int bytesInRes, int imageOffset)
        {
            ImageSize = imageSize;
            Bpp = bpp;
            BytesInRes = bytesInRes;
            ImageOffset = imageOffset;
        }

        public Size ImageSize { get; private set; }

        public short Bpp { get; private set; }

        public int BytesInRes { get; private set; }

        public int ImageOffset { get; private set; }

        /// <summary>
        /// Width and height are cast to byte, so 256 is written as 0, which ICO reads back as 256.
        /// The color count is 2^Bpp truncated to a byte: 4 bpp gives 16 and 8 bpp gives 256 &amp;
        /// 0xFF = 0. Planes is always written as 1. The offset is written only when
        /// actualImageOffset is positive; otherwise the entry ends after BytesInRes, 4 bytes short.
        /// </summary>
        public void AddToStream(BinaryWriter writer, int actualImageOffset)
        {
            var colorCount = Bpp <= 8 ? (byte)((1 << Bpp) & 0xFF) : (byte)0;
            writer.Write((byte)ImageSize.Width);
            writer.Write((byte)ImageSize.Height);
            writer.Write(colorCount);
            writer.Write((byte)0); // reserved
            writer.Write((short)1); // planes
            writer.Write(Bpp);
            writer.Write(BytesInRes);
            if (actualImageOffset > 0)
                // We are calculating the actual image offset because of the
                // one level of indirection added by IconInfo.CreateFromPNIconV1.
                writer.Write(actualImageOffset);
        }

        /// <summary>
        /// Reads the entry at the current position, where a width or height of 0 means 256. A
        /// planes value other than 0 or 1 throws ArgumentException.
        /// </summary>
        public static IconDirEntry ReadFromStream(BinaryReader reader)
        {
            int width = reader.ReadByte();
            if (width == 0) 
                width = 256;
            int height = reader.ReadByte();
            if (height == 0) 
                height = 256;

            int colorCount = reader.ReadByte(); // will be 0 for bpp >= one byte (i.e. >=8)
            reader.ReadByte(); // reserved
            short planes = reader.ReadInt16(); // should be 0 or 1
            if (planes != 0 && planes != 1)
                throw new ArgumentException(CommonResources.NotIcoFormat, "reader");
            short bpp = reader.ReadInt16();
            // A bpp of 0 is inferred from the color count: 0 gives 8, 16 gives 4 and 8 gives 2.
            // Any other count leaves bpp at 0.
            if (bpp == 0)
            {
                switch (colorCount)
                {
                    case 0: 
                        bpp = 8;
                        break;
                    case 16:
                        bpp = 4;
                        break;
                    case 8:
                        bpp = 2;
                        break;
                }
            }
            var bytesInRes = reader.ReadInt32();
            var imageOffset = reader.ReadInt32();

            return new IconDirEntry(new Size(width, height), bpp, bytesInRes, imageOffset);
        }
    }
}
