/*
 * Derives from SplitButtonChrome and only redirects the default style key to its own type.
 */
namespace Obrotro.Console.Chrome
{
    using System;

    using System.Windows;

    public class LargeButtonChrome : SplitButtonChrome
    {
        static LargeButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LargeButtonChrome), new FrameworkPropertyMetadata(typeof(LargeButtonChrome)));
        }
    }
}
