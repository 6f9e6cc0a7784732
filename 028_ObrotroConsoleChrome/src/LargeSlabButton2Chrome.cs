/*
 * Derives from SplitButtonChrome and only redirects the default style key to its own type.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    public class LargeSlabButton2Chrome : SplitButtonChrome
    {
        static LargeSlabButton2Chrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LargeSlabButton2Chrome), new FrameworkPropertyMetadata(typeof(LargeSlabButton2Chrome)));
        }
    }
}
