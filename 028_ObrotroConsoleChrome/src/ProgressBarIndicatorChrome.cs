/*
 * A plain control that only points its default style key at its own type; it adds no properties or
 * behaviour.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ProgressBarIndicatorChrome : Control
    {
        static ProgressBarIndicatorChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBarIndicatorChrome), new FrameworkPropertyMetadata(typeof(ProgressBarIndicatorChrome)));
        }
    }
}
