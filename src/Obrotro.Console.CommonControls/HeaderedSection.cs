namespace Obrotro.Console.CommonControls
{
    using System.Windows.Controls;

    /// <summary>
    /// A section of a page under its header.
    /// </summary>
    public class HeaderedSection : HeaderedContentControl
    {
    }
}
