namespace Obrotro.MetaInstaller.UI.Common.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// The setup pages' text block.
    /// </summary>
    public class ObrotroTextBlock2 : TextBlock
    {
    }
}
