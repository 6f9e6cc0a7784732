/*
 * Extracts icon groups from the resource section of a Windows PE executable or DLL and returns
 * each group as complete .ico bytes. FromExeStream reads the COFF file header at the reader's
 * current position and finds the .rsrc section through the section table. It then walks the
 * three-level resource tree (type, id, language) with ReadRsrcDirectory and nested callbacks,
 * filling one table of RT_ICON entries and one of RT_GROUP_ICON entries with file offsets. Each
 * selected group directory is rewritten as an ICO directory, with the matching icon images
 * appended after it. Every method seeks absolutely on the one shared BinaryReader, so no step
 * relies on where the previous step left the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    /// <summary>
    /// This code extracts Icons from the windows resources inside a Win64 EXE file.
    /// It traverses the Win64 file and extracts all the icon image data as well as the icon group data that describes the icons.
    /// It returns an array of byte arrays, each of which is a single .ico file represented in a format similar to the actual .ico file format.
    /// This code will traverse any win32/win64 exe or dll file, not just icl files.
    /// Ill formed files may cause a runtime error.
    /// </summary>
    internal static class ExtractIconExe
    {
        /// <summary>
        /// IMAGE_FILE_HEADER in
        /// http://blogs.msdn.com/b/oldnewthing/archive/2010/08/09/10047586.aspx
        /// </summary>
        private const uint SizeOf_IMAGE_FILE_HEADER = 0x14;

        /// <summary>
        /// IMAGE_SECTION_HEADER in
        /// http://blogs.msdn.com/b/oldnewthing/archive/2010/08/11/10047806.aspx
        /// </summary>
        private const uint SizeOf_IMAGE_SECTION_HEADER = 40;

        /// <summary>
        /// Size of an IMAGE_RESOURCE_DIRECTORY header. Its last four bytes hold the named and id
        /// entry counts, and its entries start right after it. ProcessIconGrpEntry also uses it as
        /// the 16-byte ICO entry size.
        /// </summary>
        private const uint SizeOf_IMAGE_RESOURCE_DIRECTORY = 16;

        /// <summary>
        /// Each directory entry is a 4-byte name or id followed by a 4-byte offset.
        /// </summary>
        private const uint SizeOf_IMAGE_RESOURCE_DIRECTORY_ENTRY = 8;

        /// <summary>
        /// Root-level type id for single icon images; group entries refer to these by their
        /// resource id.
        /// </summary>
        private const int RT_ICON = 3;

        /// <summary>
        /// Root-level type id for icon groups, each of which describes several RT_ICON images.
        /// </summary>
        private const int RT_GROUP_ICON = 14;

        /// <summary>
        /// The difference between these two values converts data RVAs into file offsets.
        /// </summary>
        private class ResourceSectionLocation
        {
            public long PointerToRawData { get; set; }
            public long VirtualAddress { get; set; }
        }

        /// <summary>
        /// One resource found in the tree. Name is its id from the id-level directory, and
        /// OffsetToData is already a file offset rather than an RVA.
        /// </summary>
        private class ResTableEntry
        {
            public int Name { get; set; }
            public long OffsetToData { get; set; }
        }

        /// <summary>
        /// Called once per directory entry. RvaOfData is a file offset (section raw pointer plus
        /// the entry's offset), and IsDirectory tells whether it points to a sub-directory or to a
        /// data entry.
        /// </summary>
        private delegate void DirectoryEntryAction(int Name, long RvaOfData, bool IsDirectory);

        /// <summary>
        /// The reader must sit at the start of the COFF file header, just after the PE signature. A
        /// null or empty indexes returns every group; otherwise FindIndexes chooses them. The
        /// result is empty when there is no .rsrc section.
        /// </summary>
        public static IList<byte[]> FromExeStream(BinaryReader reader, int[] indexes)
        {
            var icos = new List<byte[]>();

            long PositionOfFile = reader.Position();

            reader.Skip(2);
            ushort NumberOfSections = reader.ReadUInt16();

            // Skips TimeDateStamp, PointerToSymbolTable and NumberOfSymbols (4 bytes each) to
            // reach SizeOfOptionalHeader.
            reader.Skip(12);
            ushort SizeOfOptionalHeader = reader.ReadUInt16();

            // The section table follows the 20-byte file header and the optional header. For
            // example, a file header at 0x84 with a 0xF0-byte optional header puts it at 0x84 +
            // 0x14 + 0xF0 = 0x188.
            long SecHdrOffset = PositionOfFile + SizeOf_IMAGE_FILE_HEADER + SizeOfOptionalHeader;
            //read resource section location from section table

            var resourceSectionLocation = GetResourceSectionLocation(reader, SecHdrOffset, NumberOfSections);

            if (resourceSectionLocation == null)
            {
                // Has no .rsrc section
                return icos;
            }

            //Data used to build our structured representation of the file
            var iconResourceTable = new List<ResTableEntry>();
            var iconGrpResourceTable = new List<ResTableEntry>();

            //Read from root directory
            ReadRsrcRootDirectory(reader, resourceSectionLocation, iconResourceTable, iconGrpResourceTable);

            //enumerate the entries in the root directory looking for two name entries - one for icons and one for icon groups
            IEnumerable<ResTableEntry> iconGrpEntries;
            // FindIndexes is lazy: it runs inside the foreach below, so a bad index throws there.
            if (indexes != null && indexes.Length > 0)
            {
                iconGrpEntries = FindIndexes(iconGrpResourceTable, indexes);
            }
            else
            {
                iconGrpEntries = iconGrpResourceTable;
            }

            foreach (var iconGrpEntry in iconGrpEntries)
            {
                // A group that is malformed or names a missing icon adds nothing to icos.
                ProcessIconGrpEntry(reader, iconGrpEntry, iconResourceTable, icos);
            }

            return icos;
        }

        /// <summary>
        /// A non-negative value is a position in the group table, in the order groups were met
        /// while walking the tree. A negative value selects the first group whose id equals its
        /// absolute value, so -101 picks id 101. A position out of range or an unknown id throws,
        /// because list indexing and First are used.
        /// </summary>
        private static IEnumerable<ResTableEntry> FindIndexes(IList<ResTableEntry> resTableEntries, IEnumerable<int> indexes)
        {
            foreach(var idx in indexes)
            {
                if (idx >= 0) {
                    yield return resTableEntries[idx];
                } else {
                    var idx1 = -idx;
                    yield return resTableEntries.First(entry => entry.Name == idx1);
                }
            }
        }

        /// <summary>
        /// Returns the raw file pointer and virtual address of the first section named .rsrc,
        /// compared case-insensitively, or null when no section matches.
        /// </summary>
        private static ResourceSectionLocation GetResourceSectionLocation(BinaryReader reader, long SecHdrOffset, ushort NumberOfSections)
        {
            // Each pass seeks absolutely to its header, so the partial reads of skipped headers
            // leave nothing behind.
            for (int i = 0; i < NumberOfSections; i++)
            {
                //Put the offset of the section header to read in the stream
                reader.MoveTo(SecHdrOffset + i * SizeOf_IMAGE_SECTION_HEADER);

                //Sections names are eight byte ascii, if less than eight bytes the remaining bytes are zeroed
                var sectName = new string(reader.ReadChars(8).TakeWhile(ch => ch != '\0').ToArray());
                if (!string.Equals(sectName, ".rsrc", System.StringComparison.OrdinalIgnoreCase))
                    continue;

                //Skip VirtualSize of the section which we dont need.
                reader.Skip(4);

                //This is an RVA and we may need it to calculate offsets
                var VirtualAddress = reader.ReadUInt32();

                //Skip SizeOfRawData and grab PointerToRawData
                //No check is made to ensure this is the correct data to read.
                //This assumes that the .rsrc section is a single contiguous chunk.
                reader.Skip(4);
                var PointerToRawData = reader.ReadUInt32();

                return new ResourceSectionLocation { PointerToRawData = PointerToRawData, VirtualAddress = VirtualAddress };
            }

            return null;
        }

        /// <summary>
        /// This function takes a specific RsrcDirectory that we have found in the .rsrc section and reads the entries
        /// one by one and applies a callback (delegate) operating on each one.
        ///
        /// It does not know what resource type it is going to operate on yet.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="PointerToResourceData"></param>
        /// <param name="RsrcDirectoryOffset"></param>
        /// <param name="directoryEntryAction"></param>
        private static void ReadRsrcDirectory(BinaryReader reader, long PointerToResourceData, long RsrcDirectoryOffset, DirectoryEntryAction directoryEntryAction)
        {
            //Skip to the entry counts of the directory
            reader.MoveTo(RsrcDirectoryOffset + SizeOf_IMAGE_RESOURCE_DIRECTORY - 4);

            //Read the number of entries
            var NumberOfNamedEntries = reader.ReadUInt16();
            var NumberOfIdEntries = reader.ReadUInt16();
            // Named entries and id entries are stored contiguously, named first, so one loop
            // covers both.
            var TotalEntries = NumberOfNamedEntries + NumberOfIdEntries;

            //Calculate the offset to the first entry
            long RsrcEntryOffset = RsrcDirectoryOffset + SizeOf_IMAGE_RESOURCE_DIRECTORY;

            // The offset of entry k is recomputed and sought on every pass because the callback
            // may recurse into sub-directories and move the reader.
            for (int k = 0; k < TotalEntries; k++)
            {
                //Get to the right entry in the directory list
                reader.MoveTo(RsrcEntryOffset + k * SizeOf_IMAGE_RESOURCE_DIRECTORY_ENTRY);

                //The resource id/type we are interested in - either 14 = RT_GROUP_ICON or 3 = RT_ICON
                var Name = reader.ReadInt32();

                //This is a little complex:
                //If the MSB is set, it is an entry in the next directory, to come
                //If it is not set, it is the ACTUAL data for this resource.
                var OffsetToData = reader.ReadUInt32();
                // Name was read as a signed Int32, so a named entry (high bit set) comes out
                // negative and never matches RT_ICON, RT_GROUP_ICON or a numeric id lookup.
                bool IsDirectory = ((OffsetToData & 0x80000000) != 0);

                //This is relative to the resource section in all cases, adding the base saves keeping
                //track of the RVA - makes life much easier!
                long RvaOfData = PointerToResourceData + (OffsetToData & 0x7FFFFFFF);

                // Example: a PointerToResourceData of 0x2000 and an OffsetToData of 0x80000018
                // give a sub-directory at file offset 0x2018.
                directoryEntryAction(Name, RvaOfData, IsDirectory);
            }
        }

        /// <summary>
        /// Level one of the tree. Only the RT_ICON and RT_GROUP_ICON type directories are followed,
        /// and each fills its own table.
        /// </summary>
        private static void ReadRsrcRootDirectory(BinaryReader reader, ResourceSectionLocation resourceSectionLocation, ICollection<ResTableEntry> iconResources, ICollection<ResTableEntry> iconGrpResources)
        {
            // The root directory sits at the very start of the section's raw data, so both offsets
            // are the same value.
            ReadRsrcDirectory(
                reader,
                resourceSectionLocation.PointerToRawData,
                resourceSectionLocation.PointerToRawData,
                (Name, RvaOfData, IsDirectory) =>
                {
                    if (!IsDirectory)
                    {
                        return; // if not a directory, ignore
                    }

                    ICollection<ResTableEntry> currentResources;
                    switch (Name)
                    {
                        case RT_ICON:
                            currentResources = iconResources;
                            break;
                        case RT_GROUP_ICON:
                            currentResources = iconGrpResources;
                            break;
                        default:
                            return; // ignore currently unprocessed sections
                    }

                    //call ReadRsrcTypeDirectory passing in the list to be updated and type of icons we are processing
                    ReadRsrcTypeDirectory(
                        reader,
                        resourceSectionLocation,
                        RvaOfData,
                        currentResources
                    );
                }
            );
        }


        /// <summary>
        /// Enumerates the entries of a resource type directory - one per resource id.
        /// Each sub-directory is read by ReadRsrcInstanceDirectory and its data entries
        /// are folded into the resource list of the type (icons or icon groups).
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="resourceSectionLocation"></param>
        /// <param name="RsrcDirectoryOffset"></param>
        /// <param name="currentResources"></param>
        private static void ReadRsrcTypeDirectory(BinaryReader reader, ResourceSectionLocation resourceSectionLocation, long RsrcDirectoryOffset, ICollection<ResTableEntry> currentResources)
        {
            ReadRsrcDirectory(
                reader,
                resourceSectionLocation.PointerToRawData,
                RsrcDirectoryOffset,
                (Name, RvaOfData, IsDirectory) =>
                {
                    if (!IsDirectory)
                        return; // if not a directory, ignore

                    // Name at this level is the resource id. Group entries reference icons by this
                    // id, and negative indexes match groups against it.
                    ReadRsrcInstanceDirectory(reader, resourceSectionLocation, RvaOfData, currentResources, Name);
                }
            );
        }

        /// <summary>
        /// Records the resource id and reads the next directory - the language directory
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="resourceSectionLocation"></param>
        /// <param name="RsrcDirectoryOffset"></param>
        /// <param name="currentResources"></param>
        /// <param name="currentName"></param>
        private static void ReadRsrcInstanceDirectory(BinaryReader reader, ResourceSectionLocation resourceSectionLocation, long RsrcDirectoryOffset, ICollection<ResTableEntry> currentResources, int currentName)
        {
            ReadRsrcDirectory(
                reader,
                resourceSectionLocation.PointerToRawData,
                RsrcDirectoryOffset,
                (Name, RvaOfData, IsDirectory) =>
                {
                    if (IsDirectory)
                        return; // continue until reaching non-directory data

                    // Every language variant of an id is added under the same Name, so a table can
                    // hold duplicate names. Later lookups with First or FirstOrDefault take the
                    // earliest one.
                    ReadRsrcDataEntry(reader, currentName, RvaOfData, resourceSectionLocation, currentResources);
                }
            );
        }

        /// <summary>
        /// This is the resource data entry Entry
        /// This is where we start to retrieve the assembly data to be included in the structured representation of the tree
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="Name"></param>
        /// <param name="RvaOfData"></param>
        /// <param name="resourceSectionLocation"></param>
        /// <param name="currentResources"></param>
        private static void ReadRsrcDataEntry(BinaryReader reader, int Name, long RvaOfData, ResourceSectionLocation resourceSectionLocation, ICollection<ResTableEntry> currentResources)
        {
            // This is the file offset of an IMAGE_RESOURCE_DATA_ENTRY. Only its first field, the
            // data RVA, is read; its size is not used.
            reader.MoveTo(RvaOfData);

            //The RvaToData points to a 16 byte structure which gives the actual total offset of the icon type data assuming we
            //are in an icon directory
            var RvaToData = reader.ReadUInt32();

            //Convert the RVA to an offset into the file.
            var offsetDif = resourceSectionLocation.VirtualAddress - resourceSectionLocation.PointerToRawData;

            // Example: a VirtualAddress of 0x5000 and a PointerToRawData of 0x2000 give an
            // offsetDif of 0x3000, so a data RVA of 0x5340 maps to file offset 0x2340. The mapping
            // only holds for data inside the .rsrc section.
            currentResources.Add(new ResTableEntry { Name = Name, OffsetToData = RvaToData - offsetDif });
        }

        /// <summary>
        /// Rebuilds one .ico from a group resource. Each 14-byte group entry, which ends in a
        /// 2-byte icon id, becomes a 16-byte ICO entry ending in a 4-byte image offset, and the
        /// images follow. The result reaches icos only if every image is found; a count field other
        /// than 1, a missing icon id or an early end of stream drops the group.
        /// </summary>
        private static void ProcessIconGrpEntry(BinaryReader reader, ResTableEntry iconGrpEntry, IEnumerable<ResTableEntry> iconResources, ICollection<byte[]> icos)
        {
            try
            {
                // ToArray runs after the writer has closed the memory stream, which MemoryStream
                // allows.
                using (var ms = new MemoryStream())
                {
                    using (var bw = new BinaryWriter(ms))
                    {
                        reader.MoveTo(iconGrpEntry.OffsetToData);

                        //Read the icon group header
                        ushort idReserved = reader.ReadUInt16(); //Must be 0
                        ushort iconGrpCntOne = reader.ReadUInt16(); //Must be 1

                        // A group whose type field isn't 1 is dropped before anything is added.
                        if (iconGrpCntOne != 1)
                            return;

                        ushort numberOfIcons = reader.ReadUInt16();

                        //Write the header
                        bw.Write(idReserved);
                        bw.Write(iconGrpCntOne);
                        bw.Write(numberOfIcons);

                        var Icons = new List<ResourceInfo>(numberOfIcons);

                        //The first image follows the 6 byte header and one 16 byte entry per icon
                        uint imageOffset = IconDir.Size + (SizeOf_IMAGE_RESOURCE_DIRECTORY * numberOfIcons);

                        // Example: two icons put the first image at 6 + 2 * 16 = 38. Sizes of 744
                        // and 2216 bytes then give offsets of 38 and 782.
                        for (int i = 0; i < numberOfIcons; ++i)
                        {
                            var width = reader.ReadByte();
                            var height = reader.ReadByte();
                            var colorCount = reader.ReadByte();
                            var reserved = reader.ReadByte();
                            var planes = reader.ReadUInt16();
                            var bitCount = reader.ReadUInt16();
                            var bytesInRes = reader.ReadUInt32();
                            // The id is not written out; it is kept only to find the matching
                            // RT_ICON data.
                            var ID = reader.ReadUInt16();

                            //Write the required data...well some of it anyway
                            bw.Write(width);
                            bw.Write(height);
                            bw.Write(colorCount);
                            bw.Write(reserved);
                            bw.Write(planes);
                            bw.Write(bitCount);
                            bw.Write(bytesInRes);
                            //Tells us where to find Icon [i] relative to the entire ICO file
                            //offset = 6 + (total bytes for headers) + offset accumalated for each subsequent icon
                            bw.Write(imageOffset);
                            imageOffset += bytesInRes;

                            Icons.Add(new ResourceInfo { Id = ID, Length = bytesInRes });
                        }

                        //Read them from the RT_ICON - ResIcon isnt required as we build that from the table
                        foreach (var icon in Icons)
                        {
                            // Images are appended in directory order, so they line up with the
                            // offsets written above.
                            var resIcon = iconResources.FirstOrDefault(res => res.Name == icon.Id);
                            if (resIcon == null)
                            {
                                // Returning here discards the partial image, so the whole group is
                                // left out.
                                return;
                            }

                            // Pointing to resIcon which has the offset value and intended size
                            reader.MoveTo(resIcon.OffsetToData);

                            // Reads at most the bytes left in the stream, so a truncated file
                            // gives a shorter image instead of an exception. The directory entry
                            // keeps the length taken from the group.
                            var remaining = Math.Max(0L, reader.BaseStream.Length - reader.BaseStream.Position);
                            bw.Write(reader.ReadBytes((int)Math.Min(icon.Length, remaining)));
                        }
                    }
                    icos.Add(ms.ToArray());
                }
            }
            catch (EndOfStreamException)
            {
                // ignore the exception and continue processing the next file
            }
        }

        /// <summary>
        /// Icon id and byte length from one group entry, used to fetch the image after the
        /// directory has been written.
        /// </summary>
        private struct ResourceInfo
        {
            public ushort Id;
            public uint Length;
        }
    }
}
