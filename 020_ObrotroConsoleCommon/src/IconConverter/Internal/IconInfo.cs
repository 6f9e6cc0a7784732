using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    /// <summary>One image of an icon: its size, colour depth and image data (a DIB or PNG as an ICO file holds it).</summary>
    internal sealed class IconInfo
    {
        private byte[] _data;

        public IconDir Container { get; set; }

        public Size ImageSize { get; private set; }

        public short Bpp { get; private set; }

        public static IconInfo ReadFromIcoStream(IconDir container, BinaryReader reader, IconDirEntry entry)
        {
            return new IconInfo
            {
                Container = container,
                ImageSize = entry.ImageSize,
                Bpp = entry.Bpp,
                _data = reader.ReadBytes(entry.BytesInRes),
            };
        }

        /// <summary>The PNIcon layouts are not known here: such a file is refused as not an icon.</summary>
        public static IconInfo CreateFromPNIconV1(IconDir container, BinaryReader reader)
        {
            throw new NotSupportedException(CommonResources.NotIcoFormat);
        }

        public static IconInfo CreateFromPNIconV2(IconDir container, BinaryReader reader, PNIconV2Header header)
        {
            throw new NotSupportedException(CommonResources.NotIcoFormat);
        }

        /// <summary>Writes this image's ICONDIRENTRY; its data follows the directory and the images before it.</summary>
        public void AddHeaderToStream(BinaryWriter writer)
        {
            var images = Container.IconList;
            var offset = IconDir.Size + IconDirEntry.Size * images.Count + images.TakeWhile(i => i != this).Sum(i => i._data.Length);
            new IconDirEntry(ImageSize, Bpp, _data.Length, offset).AddToStream(writer, offset);
        }

        public void AddIconToStream(BinaryWriter writer)
        {
            writer.Write(_data);
        }

        public bool IsAspectEquivalent(Size size)
        {
            return ImageSize.Width * size.Height == ImageSize.Height * size.Width;
        }

        public bool IsSameResolution(IconInfo other)
        {
            return ImageSize == other.ImageSize;
        }

        /// <summary>This image's width over the wanted width: below 1 when smaller, above 1 when larger.</summary>
        public double CompareToResolution(Size size)
        {
            return (double)ImageSize.Width / size.Width;
        }

        /// <summary>This image's colour depth less the wanted one: 0 when equal.</summary>
        public int CompareToBpp(short bpp)
        {
            return Bpp - bpp;
        }
    }
}
