/*
 * Derives from SplitButtonChrome and only redirects the default style key to its own type.
 */
namespace Obrotro.Console.Chrome
{
    using System;

    using System.Windows;

    public class LargeSlabButtonChrome : SplitButtonChrome
    {
        static LargeSlabButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LargeSlabButtonChrome), new FrameworkPropertyMetadata(typeof(LargeSlabButtonChrome)));
        }
    }
}
