/*
 * A content control that only points its default style key at its own type; it adds no properties
 * or behaviour.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ProgressBarTrackChrome : ContentControl
    {
        static ProgressBarTrackChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBarTrackChrome), new FrameworkPropertyMetadata(typeof(ProgressBarTrackChrome)));
        }
    }
}
