using System;
using System.IO;
using Obrotro.Console.Common.Properties;

namespace Obrotro.Console.Common.IconConverter.Internal
{
    /// <summary>
    /// The 28-byte image header of a PNIcon V2 file. Only its place in the file (IconDir) is known
    /// here, not its fields, so reading one refuses the file as not an icon.
    /// </summary>
    internal sealed class PNIconV2Header
    {
        public int ImageOffset { get; private set; }

        public static PNIconV2Header CreateInstanceFromStream(BinaryReader reader)
        {
            throw new NotSupportedException(CommonResources.NotIcoFormat);
        }
    }
}
