/*
 * A content container that does nothing beyond pointing the default style key at its own type.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class LargeButtonContainerChrome : ContentControl 
    {
        static LargeButtonContainerChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LargeButtonContainerChrome), new FrameworkPropertyMetadata(typeof(LargeButtonContainerChrome)));
        }
    }
}
