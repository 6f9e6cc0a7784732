/*
 * A plain control that registers its own default style key and, in its constructor, opts out of
 * keyboard focus.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class GreyBackgroundChrome : Control
    {
        static GreyBackgroundChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(GreyBackgroundChrome), new FrameworkPropertyMetadata(typeof(GreyBackgroundChrome)));
        }

        public GreyBackgroundChrome()
        {
            this.Focusable = false;
        }
    }
}
