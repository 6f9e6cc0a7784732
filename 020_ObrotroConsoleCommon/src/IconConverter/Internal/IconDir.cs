/*
 * Holds the images of one icon and converts between the stored formats and the ICO layout.
 * FromStream detects the input format and parses it into IconInfo entries, and ConvertToIco writes
 * a standard ICO file. FindIconInfo picks the entry that best matches a requested size and color
 * depth by folding MatchBest over the list, comparing resolution first and color depth second.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    internal sealed class IconDir
    {
        public readonly IList<IconInfo> IconList = new List<IconInfo>();
        public const int Size = 6;

        /// <summary>
        /// Formats are tried in order: ICO (first words 0 and 1), then PN icon v2, then PN icon v1.
        /// A parse failure in either of the first two is swallowed and falls through to the next
        /// test. If nothing matches, FormatException is thrown.
        /// </summary>
        public static IconDir FromStream(Stream stream)
        {
            using (var reader = new NonClosingBinaryReader(stream))
            {
                // read ICO magic
                var preRead = reader.ReadInt16();
                var magic = reader.ReadInt16();
                if (preRead == 0 && magic == 1)
                {
                    try
                    {
                        reader.BaseStream.Position = 0;
                        return CreateFromIco(reader);
                    }
                    catch 
                    { 
                    }
                }

                // When the ICO magic doesn't match, this reads bytes 4 to 7. The value must be
                // positive, smaller than the stream and a multiple of 28, the size of one PN icon
                // v2 header.
                var imageCount = reader.ReadInt32();
                 
                if (imageCount > 0 && imageCount < stream.Length && imageCount % 28 == 0)
                {
                    try
                    {
                        reader.BaseStream.Position = 0;
                        return CreateFromPNIconV2(reader);
                    }
                    catch
                    {
                    }
                }
                // Version 1 is recognized only by its fixed length of 640 bytes.
                if (stream.Length == 640)
                {
                    reader.BaseStream.Position = 0;
                    return CreateFromPNIconV1(stream);
                }
            }
            throw new FormatException(CommonResources.NotIcoFormat);
        }

        private static IconDir CreateFromPNIconV1(Stream pnIconV1)
        {
            var retVal = new IconDir();
            using (var reader = new NonClosingBinaryReader(pnIconV1))
            {
                retVal.IconList.Add(IconInfo.CreateFromPNIconV1(retVal, reader));
            }
            return retVal;
        }

        /// <summary>
        /// The first header's ImageOffset also gives the header count, because image data begins
        /// right after the 28-byte headers; an offset of 84 means 3 headers. Each image is then
        /// read at its offset from the start position.
        /// </summary>
        private static IconDir CreateFromPNIconV2(BinaryReader reader)
        {
            var imageDataStartPosition = reader.BaseStream.Position;

            var firstIconHeader = PNIconV2Header.CreateInstanceFromStream(reader);

            var headerCount = firstIconHeader.ImageOffset / 28;

            var pnHeaders = new PNIconV2Header[headerCount];
            pnHeaders[0] = firstIconHeader;

            for (var i = 1; i < headerCount; i++)
            {
                pnHeaders[i] = PNIconV2Header.CreateInstanceFromStream(reader);
            }

            var result = new IconDir();

            for (var i = 0; i < headerCount; i++)
            {
                reader.BaseStream.Position = imageDataStartPosition + pnHeaders[i].ImageOffset;
                result.IconList.Add(IconInfo.CreateFromPNIconV2(result, reader, pnHeaders[i]));
            }

            return result;
        }

        /// <summary>
        /// Reads the 6-byte header and all directory entries before seeking to any image, because
        /// the entries come before the data. Offsets are relative to where reading began.
        /// </summary>
        private static IconDir CreateFromIco(BinaryReader reader)
        {
            var imageDataStartPosition = reader.BaseStream.Position;

            // skip ICO magic number 
            reader.ReadInt16();

            reader.ReadInt16();
            var imageCount = reader.ReadInt16();
            var result = new IconDir();
            var iconDirEntries = new IconDirEntry[imageCount];

            for (var i = 0; i < imageCount; i++)
            {
                iconDirEntries[i] = IconDirEntry.ReadFromStream(reader);
            }
            for (var i = 0; i < imageCount; i++)
            {
                reader.BaseStream.Position = imageDataStartPosition + iconDirEntries[i].ImageOffset;
                result.IconList.Add(IconInfo.ReadFromIcoStream(result, reader, iconDirEntries[i]));
            }
            return result;
        }

        /// <summary>
        /// Writes the header, then every entry header, then every image, because the ICO layout
        /// places all entries before the data.
        /// </summary>
        public void ConvertToIco(Stream stream)
        {
            using (var writer = new NonClosingBinaryWriter(stream))
            {
                writer.Write((short)0x0000);
                writer.Write((short)0x0001);
                writer.Write((short)IconList.Count);
                foreach (var info in IconList)
                {
                    info.AddHeaderToStream(writer);
                }
                foreach (var info in IconList)
                {
                    info.AddIconToStream(writer);
                }
            }
        }

        /// <summary>
        /// Sets the back-reference before adding, so an icon added this way knows its owning
        /// directory.
        /// </summary>
        internal void AddIcon(IconInfo icon)
        {
            icon.Container = this;
            IconList.Add(icon);
        }

        /// <summary>
        /// Compares each icon with the previous winner and keeps the better one, returning null if
        /// none qualifies. In SameResolutionSameColorDepth mode the first non-null result ends the
        /// search.
        /// </summary>
        public IconInfo FindIconInfo(Size size, short bpp, ConversionMode conversionMode)
        {
            IconInfo match = null;
            foreach (var iconInfo in IconList)
            {
                match = MatchBest(match, iconInfo, size, bpp, conversionMode);

                if (match != null && conversionMode == ConversionMode.SameResolutionSameColorDepth)
                {
                    break;
                }
            }
            return match;
        }

        /// <summary>
        /// When one side is null, MatchAny judges the other alone. Otherwise resolution decides
        /// whenever MatchResolution reports a decision, and color depth decides the rest.
        /// </summary>
        private static IconInfo MatchBest(IconInfo first, IconInfo second, Size size,
                                   short bpp, ConversionMode conversionMode)
        {
            if (first == null)
                return MatchAny(second, size, bpp, conversionMode);
            if (second == null)
                return MatchAny(first, size, bpp, conversionMode);

            IconInfo matchingResolution;
            if (MatchResolution(first, second, size, conversionMode, out matchingResolution))
                return matchingResolution;

            return MatchColorDepth(first, second, bpp, conversionMode);
        }

        /// <summary>
        /// Closest, Resize and ExplorerMode accept any icon. The other modes need an
        /// aspect-equivalent size and either the same bpp or, in SameResolutionLowerColorDepth, a
        /// lower one.
        /// </summary>
        private static IconInfo MatchAny(IconInfo iconInfo, Size size, short bpp, ConversionMode conversionMode)
        {
            // We compare iconInfo with provided resulution  
            if (iconInfo == null)                                              
                return null;
            if (conversionMode == ConversionMode.Closest
                || conversionMode == ConversionMode.Resize
                || conversionMode == ConversionMode.ExplorerMode)
                return iconInfo;

            if (!iconInfo.IsAspectEquivalent(size))
                return null;
            if (iconInfo.Bpp == bpp)
                return iconInfo;
            if (conversionMode == ConversionMode.SameResolutionLowerColorDepth && iconInfo.Bpp < bpp)
                return iconInfo;

            return null;
        }

        /// <summary>
        /// Returns true when resolution settles the choice, with result set to the winner or to
        /// null. Two icons of equal resolution return false and leave the choice to color depth.
        /// The exception is the two SameResolution modes when that resolution isn't
        /// aspect-equivalent to size: these return true with null, so MatchBest yields null.
        /// </summary>
        private static bool MatchResolution(IconInfo first, IconInfo second, Size size,
                                     ConversionMode conversionMode, out IconInfo result)
        {
            // Ensure the two icons are the same size i.e. 32x32
            if (first.IsSameResolution(second))
            {
                result = null;
                if ((conversionMode == ConversionMode.SameResolutionSameColorDepth ||
                     conversionMode == ConversionMode.SameResolutionLowerColorDepth)
                    && !first.IsAspectEquivalent(size))
                {
                    // The common and required icon resolutions are the same, but we don't
                    // have the exact icon resolution so don't give up so easily. We can try
                    // resizing the icon and hope that we find an icon of same color depth.
                    return true;
                }
                return false;
            }
            //First check if una of the icons has the ideal size asked here
            if (first.ImageSize == size)
            {
                result = first;
                return true;
            }
            if (second.ImageSize == size)
            {
                result = second;
                return true;
            }
            // Then determine the closest match
            var firstRes = first.CompareToResolution(size);
            var secondRes = second.CompareToResolution(size);
            if (firstRes < 1 && secondRes > 1)
            {
                result = conversionMode == ConversionMode.ExplorerMode ? second : first;
                return true;
            }
            if (secondRes < 1 && firstRes > 1)
            {
                result = conversionMode == ConversionMode.ExplorerMode ? first : second;
                return true;
            }
            result = Math.Abs(1 - firstRes) <= Math.Abs(1 - secondRes) ? first : second;
            return true;
        }

        /// <summary>
        /// A comparison of 0 means exact depth and wins at once, and SameResolutionSameColorDepth
        /// accepts nothing else. Otherwise comparisons of opposite sign are settled by sign, and
        /// the smaller absolute difference wins, with ties going to first.
        /// </summary>
        private static IconInfo MatchColorDepth(IconInfo first, IconInfo second, short bpp, ConversionMode conversionMode)
        {
            // Get the icon with the closest color depth.
            var firstBpp = first.CompareToBpp(bpp);
            if (firstBpp == 0)
                return first;
            var secondBpp = second.CompareToBpp(bpp);
            if (secondBpp == 0)
                return second;
            if (conversionMode == ConversionMode.SameResolutionSameColorDepth)
                return null; // We can't find an icon with the same bpp
            if (bpp > 8)
            {
                // Color depths > 8 are special. If only one icon has the required
                // depth we must use it; don't try to find alternatives.
                if (firstBpp < 0)
                    return second;
                if (secondBpp < 0)
                    return first;
            }
            if (firstBpp < 0 && secondBpp > 0)
                return first; // second icon is too small
            if (secondBpp < 0 && firstBpp > 0)
                return second; // first icon is too small
            if (conversionMode == ConversionMode.SameResolutionLowerColorDepth
                && firstBpp > 0)
                return null; // Can't find an icon of sufficiently small color depth
            return Math.Abs(firstBpp) <= Math.Abs(secondBpp) ? first : second;
        }
    }
}
