namespace Obrotro.Console.CommonControls.Text
{
    using System.Windows.Controls;

    /// <summary>
    /// The console's text block.
    /// </summary>
    public class ObrotroTextBlock : TextBlock
    {
    }
}
