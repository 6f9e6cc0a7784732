namespace Obrotro.Console.Chrome
{
    using System.Windows;

    /// <summary>
    /// Base of the large button chromes, which differ from it only by their default style key.
    /// </summary>
    public class SplitButtonChrome : ButtonChromeBase
    {
        static SplitButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitButtonChrome), new FrameworkPropertyMetadata(typeof(SplitButtonChrome)));
        }
    }
}
