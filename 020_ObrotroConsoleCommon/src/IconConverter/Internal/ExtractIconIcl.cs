/*
 * Extracts icon groups from a 16-bit NE executable, such as an .icl icon library, and returns each
 * one as .ico bytes. FromIclStream reads the resource alignment shift from the NE header.
 * ReadTypeInfo then maps the resource ids of the RT_GROUP_ICON and RT_ICON types to absolute file
 * offsets. ConvertIclIconGroup converts each group by copying its directory and then the images it
 * references. When FromIclStream is called, the reader must be two bytes past the start of the NE
 * header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    internal static class ExtractIconIcl
    {
        /// <summary>
        /// The number of a bitmap containing the icons for an application is found in the resource table.
        /// The type of resource that contains this value is always RT_GROUP_ICON.
        ///
        /// However, the resource number in the resource table is not the same as the resource ID specified in
        /// the resource script. In the executable file, the resource ID for an icon is the name pointer, and the
        /// resource number for an icon is a file offset for the actual icon data. The resource ID is the file offset
        /// for the constant part of an icon called an icon group.
        /// </summary>
        private const ushort RT_GROUP_ICON = 14;

        private const ushort RT_ICON = 3;

        /// <summary>
        /// Returns null, not an empty list, when the alignment shift is 0 or either icon type is
        /// absent. Groups come out ordered by resource id.
        /// </summary>
        public static IList<byte[]> FromIclStream(BinaryReader reader)
        {
            ushort rscAlignShift = ReadNEHeader(reader);

            if (rscAlignShift == 0)
            {
                return null;
            }

            // find the table of each icon group in order it appears in the file
            var rscInfo = ReadTypeInfo(reader, rscAlignShift);

            ResIdToOffset iconGroups;
            rscInfo.TryGetValue(RT_GROUP_ICON, out iconGroups);

            ResIdToOffset iconResources;
            rscInfo.TryGetValue(RT_ICON, out iconResources);

            // Assuming we found what to look for lets start :D
            if (iconGroups == null || iconResources == null)
                return null;

            // Sort the file positions
            var pOffsets = iconGroups.OrderBy(iconGroup => iconGroup.Key).Select(iconGroup => iconGroup.Value);

            var icos = new List<byte[]>();

            foreach (uint pOffset in pOffsets)
            {
                reader.BaseStream.Position = pOffset;

                icos.Add(ConvertIclIconGroup(reader, iconResources));
            }
            return icos;
        }

        /// <summary>
        /// The resource table offset stored at byte 36 is relative to the NE header. The first word
        /// of the resource table is the alignment shift returned here, which leaves the reader on
        /// the first type record.
        /// </summary>
        private static ushort ReadNEHeader(BinaryReader reader)
        {
            // The position is taken to be just after the two signature bytes, so subtracting 2
            // gives the header start.
            uint neHeaderOffset = (uint)reader.BaseStream.Position - 2;

            // The resource table offset is stored after 36 bytes of the NE header
            reader.BaseStream.Position = neHeaderOffset + 36;
            ushort rscOffset = reader.ReadUInt16();

            reader.BaseStream.Position = neHeaderOffset + rscOffset;

            return reader.ReadUInt16();
        }

        private class ResIdToOffset : Dictionary<ushort, uint> { }
        private class ResTypeToResIdToOffset : Dictionary<ushort, ResIdToOffset> { }

        /// <summary>
        /// Walks type records until it reads a type id of 0. Each record holds a type id, a count
        /// and 4 reserved bytes, followed by count 12-byte resource records. Other types are
        /// skipped by 12 * count bytes. The high bit of each id is masked off. A repeated id within
        /// one type makes Dictionary.Add throw.
        /// </summary>
        private static ResTypeToResIdToOffset ReadTypeInfo(BinaryReader reader, ushort rscAlignShift)
        {
            var result = new ResTypeToResIdToOffset();

            // Walk resource table to get the loaction of  the icon groups
            ushort resourceTypeId;

            while ((resourceTypeId = (ushort)(reader.ReadUInt16() & 0x7fff)) != 0)
            {
                ushort typeCount = reader.ReadUInt16();

                //Resevered space using Windows
                reader.ReadUInt32();

                if (resourceTypeId != RT_GROUP_ICON && resourceTypeId != RT_ICON)
                {
                    // skip over this type
                    reader.BaseStream.Position += 12 * typeCount;
                    continue;
                }

                ResIdToOffset idToOffset;
                if (!result.TryGetValue(resourceTypeId, out idToOffset))
                {
                    idToOffset = new ResIdToOffset();
                    result.Add(resourceTypeId, idToOffset);
                }

                // Record the locations in the exe to be read
                for (int counter = 0; counter < typeCount; counter++)
                {
                    // offset in alignment units
                    ushort offset = reader.ReadUInt16();
                    // length, not used
                    reader.ReadUInt16();
                    // flags, not used
                    reader.ReadUInt16();

                    // resource id
                    ushort resourceId = (ushort)(reader.ReadUInt16() & 0x7fff);

                    // reserved not used
                    reader.ReadUInt16();
                    // reserved not used
                    reader.ReadUInt16();

                    // Offsets are counted in units of 2^rscAlignShift bytes: a shift of 4 and an
                    // offset of 0x30 give 16 * 0x30 = 0x300.
                    uint idOffset = (1u << rscAlignShift) * offset;
                    idToOffset.Add(resourceId, idOffset);
                }
            }

            return result;
        }

        private struct ResourceInfo
        {
            public ushort Id;
            public int Length;
        }

        /// <summary>
        /// The reader must sit on a group resource. The 6-byte header is copied. Each 14-byte entry
        /// becomes a 16-byte ICO entry by swapping its 2-byte id for a 4-byte image offset, and the
        /// images are then appended in the same order. An id missing from icons throws
        /// KeyNotFoundException.
        /// </summary>
        private static byte[] ConvertIclIconGroup(BinaryReader reader, IDictionary<ushort, uint> icons)
        {
            using (var ms = new MemoryStream())
            {
                using (BinaryWriter writer = new NonClosingBinaryWriter(ms))
                {
                    writer.Write(reader.ReadUInt16()); // Reserved idReserved 0
                    writer.Write(reader.ReadUInt16()); // Reserved iconGrpCntOne 1
                    var numberOfIcons = reader.ReadUInt16();
                    writer.Write(numberOfIcons);

                    var iconInfos = new List<ResourceInfo>(numberOfIcons);

                    // The first image offset is 6 + 16 * count, for example 38 for two icons.
                    var pos = IconDir.Size + IconDirEntry.Size * numberOfIcons;
                    //Read one header at a time and write it out with the adjusted ICO file reference
                    for (int i = 0; i < numberOfIcons; i++)
                    {
                        // Width, height, color count, reserved, planes and bit count are copied
                        // unchanged.
                        writer.Write(reader.ReadBytes(8));

                        var length = reader.ReadInt32();
                        writer.Write(length);

                        // pos is an int, so a 4-byte offset is written, as the ICO entry layout
                        // expects.
                        writer.Write(pos);
                        pos += length;

                        var id = reader.ReadUInt16();
                        iconInfos.Add(new ResourceInfo { Id = id, Length = length });
                    }

                    //Read the icon images 
                    var savedPos = reader.BaseStream.Position;
                    foreach (var group in iconInfos)
                    {
                        reader.BaseStream.Position = icons[@group.Id];
                        var remaining = Math.Max(0L, reader.BaseStream.Length - reader.BaseStream.Position);
                        // Negative lengths are clamped to 0 and reads are capped at the bytes
                        // left, so a short file does not throw here.
                        writer.Write(reader.ReadBytes((int)Math.Min(Math.Max(0, group.Length), remaining)));
                    }

                    // Puts the reader back just after the group directory.
                    reader.BaseStream.Position = savedPos;
                }
                return ms.ToArray();
            }
        }
    }
}
