/*
 * Button chrome that only sets its own default style key; all state handling comes unchanged from
 * ButtonChromeBase.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class FrontPageButtonChrome : ButtonChromeBase
    {
        static FrontPageButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FrontPageButtonChrome), new FrameworkPropertyMetadata(typeof(FrontPageButtonChrome)));
        }
    }
}
