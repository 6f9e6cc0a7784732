/*
 * A content control that carries an orientation and is non-focusable, with its own default style
 * key.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class SplitterChrome : ContentControl
    {
        /// <summary>
        /// Defaults to Horizontal and is registered with plain PropertyMetadata.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation",
                typeof(Orientation),
                typeof(SplitterChrome),
                new PropertyMetadata(Orientation.Horizontal));

        static SplitterChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SplitterChrome), new FrameworkPropertyMetadata(typeof(SplitterChrome)));
        }

        public SplitterChrome()
        {
            // This is set as a local value on each instance, so the splitter chrome does not take
            // keyboard focus.
            this.Focusable = false;
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { this.SetValue(OrientationProperty, value); }
        }
    }
}
