// Stand-in for the Windows shell's link object (CLSID_ShellLink with IShellLinkW and IPersistFile), which Mono
// does not have. It reads the .lnk file itself, in the shell link binary format (MS-SHLLINK): the header, the
// target from LinkInfo (local base path and common path suffix) or from the environment-variable data block,
// the string data (description, working directory, arguments, icon location) and the icon index. Only the
// members that 084's Shortcut calls are here. No shell item ID list is resolved.
namespace Obrotro.Fenvavel.ShortcutDiscovery.Interop
{
    using System;
    using System.IO;
    using System.Text;

    public interface IPersistFile
    {
        void Load(string pszFileName, int dwMode);
    }

    public interface IShellLinkW
    {
        void GetPath(StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);

        void GetDescription(StringBuilder pszName, int cch);

        void GetWorkingDirectory(StringBuilder pszDir, int cch);

        void GetArguments(StringBuilder pszArgs, int cch);

        void GetIconLocation(StringBuilder pszIconPath, int cch, out int piIcon);
    }

    public class ShellLink : IShellLinkW, IPersistFile
    {
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
            HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
        private const uint EnvironmentVariableDataBlock = 0xA0000001;

        private string target = "", description = "", workingDirectory = "", arguments = "", iconLocation = "";
        private int iconIndex;

        /// <summary>
        /// dwMode is ignored. A file that does not start with the header size throws
        /// InvalidDataException, where the shell's Load fails with an error HRESULT.
        /// </summary>
        public void Load(string pszFileName, int dwMode)
        {
            using (var reader = new BinaryReader(File.OpenRead(pszFileName)))
            {
                if (reader.ReadInt32() != 0x4C)
                {
                    throw new InvalidDataException("Not a shell link: " + pszFileName);
                }
                reader.BaseStream.Position = 0x14;
                int flags = reader.ReadInt32();
                reader.BaseStream.Position = 0x38;
                iconIndex = reader.ReadInt32();
                reader.BaseStream.Position = 0x4C;
                if ((flags & HasLinkTargetIDList) != 0)
                {
                    reader.BaseStream.Position += reader.ReadUInt16();
                }
                if ((flags & HasLinkInfo) != 0)
                {
                    target = ReadLinkInfo(reader);
                }
                bool unicode = (flags & IsUnicode) != 0;
                description = (flags & HasName) != 0 ? ReadString(reader, unicode) : "";
                if ((flags & HasRelativePath) != 0) ReadString(reader, unicode);
                workingDirectory = (flags & HasWorkingDir) != 0 ? ReadString(reader, unicode) : "";
                arguments = (flags & HasArguments) != 0 ? ReadString(reader, unicode) : "";
                iconLocation = (flags & HasIconLocation) != 0 ? ReadString(reader, unicode) : "";
                while (target.Length == 0 && reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    long start = reader.BaseStream.Position;
                    int size = reader.ReadInt32();
                    if (size < 8) break;
                    if (reader.ReadUInt32() == EnvironmentVariableDataBlock)
                    {
                        reader.BaseStream.Position = start + 8 + 260;
                        target = Environment.ExpandEnvironmentVariables(Encoding.Unicode.GetString(reader.ReadBytes(520)).Split('\0')[0]);
                    }
                    reader.BaseStream.Position = start + size;
                }
            }
        }

        /// <summary>
        /// pfd and fFlags are ignored. No find data is written and the path form never changes with
        /// the flags, unlike the shell's GetPath. A target from the environment block always comes
        /// back expanded.
        /// </summary>
        public void GetPath(StringBuilder pszFile, int cch, IntPtr pfd, int fFlags) { Copy(target, pszFile, cch); }

        public void GetDescription(StringBuilder pszName, int cch) { Copy(description, pszName, cch); }

        public void GetWorkingDirectory(StringBuilder pszDir, int cch) { Copy(workingDirectory, pszDir, cch); }

        public void GetArguments(StringBuilder pszArgs, int cch) { Copy(arguments, pszArgs, cch); }

        public void GetIconLocation(StringBuilder pszIconPath, int cch, out int piIcon)
        {
            Copy(iconLocation, pszIconPath, cch);
            piIcon = iconIndex;
        }

        private static void Copy(string value, StringBuilder buffer, int cch)
        {
            buffer.Clear().Append(value.Length < cch ? value : value.Substring(0, cch - 1));
        }

        /// <summary>LinkInfo: the local base path and the common path suffix, Unicode where the header has their offsets.</summary>
        private static string ReadLinkInfo(BinaryReader reader)
        {
            long start = reader.BaseStream.Position;
            int size = reader.ReadInt32();
            int headerSize = reader.ReadInt32();
            int linkInfoFlags = reader.ReadInt32();
            reader.ReadInt32();
            int localBasePath = reader.ReadInt32();
            reader.ReadInt32();
            int commonPathSuffix = reader.ReadInt32();
            string path = "";
            if ((linkInfoFlags & 1) != 0)
            {
                if (headerSize >= 0x24)
                {
                    int localBasePathUnicode = reader.ReadInt32();
                    int commonPathSuffixUnicode = reader.ReadInt32();
                    path = ReadZ(reader, start + localBasePathUnicode, true) + ReadZ(reader, start + commonPathSuffixUnicode, true);
                }
                else
                {
                    path = ReadZ(reader, start + localBasePath, false) + ReadZ(reader, start + commonPathSuffix, false);
                }
            }
            reader.BaseStream.Position = start + size;
            return path;
        }

        private static string ReadZ(BinaryReader reader, long position, bool unicode)
        {
            reader.BaseStream.Position = position;
            var bytes = new System.Collections.Generic.List<byte>();
            while (true)
            {
                byte[] c = reader.ReadBytes(unicode ? 2 : 1);
                if (c.Length == 0 || Array.TrueForAll(c, b => b == 0)) break;
                bytes.AddRange(c);
            }
            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(bytes.ToArray());
        }

        private static string ReadString(BinaryReader reader, bool unicode)
        {
            int count = reader.ReadUInt16();
            return unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
        }
    }
}
