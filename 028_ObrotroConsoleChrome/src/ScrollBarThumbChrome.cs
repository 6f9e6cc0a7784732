/*
 * Button chrome that adds an orientation and a visual style to the ButtonChromeBase states.
 * Neither property registers a change callback, so neither one reruns UpdateStates.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ScrollBarThumbChrome : ButtonChromeBase
    {
        /// <summary>
        /// Defaults to Vertical.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation",
                typeof(Orientation),
                typeof(ScrollBarThumbChrome),
                new UIPropertyMetadata(Orientation.Vertical));
        
        /// <summary>
        /// This property is owned by this type. It defaults to Light and is independent of the
        /// same-named properties on the other chromes.
        /// </summary>
        public static readonly DependencyProperty VisualStyleProperty =
            DependencyProperty.Register("VisualStyle",
                typeof(VisualStyle),
                typeof(ScrollBarThumbChrome),
                new UIPropertyMetadata(VisualStyle.Light));

        static ScrollBarThumbChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollBarThumbChrome), new FrameworkPropertyMetadata(typeof(ScrollBarThumbChrome)));
        }

        public Orientation Orientation
        {
            get { return (Orientation)this.GetValue(OrientationProperty); }
            set { this.SetValue(OrientationProperty, value); }
        }

        public VisualStyle VisualStyle
        {
            get { return (VisualStyle)this.GetValue(VisualStyleProperty); }
            set { this.SetValue(VisualStyleProperty, value); }
        }
    }
}
