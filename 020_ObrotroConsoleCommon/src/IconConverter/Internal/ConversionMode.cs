namespace Obrotro.Console.Common.IconConverter.Internal
{
    /// <summary>How IconDir.FindIconInfo picks an image for a wanted size and colour depth.</summary>
    internal enum ConversionMode
    {
        SameResolutionSameColorDepth,
        SameResolutionLowerColorDepth,
        Closest,
        Resize,
        ExplorerMode,
    }
}
