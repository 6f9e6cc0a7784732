/*
 * Button chrome that adds an arrow direction and a visual style to the ButtonChromeBase states.
 * Neither new property has a change callback, so changes are stored without rerunning
 * UpdateStates.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;

    public class ScrollBarButtonChrome : ButtonChromeBase
    {
        /// <summary>
        /// Defaults to Left. With no change callback, a new direction does not trigger a state
        /// update.
        /// </summary>
        public static readonly DependencyProperty DirectionProperty =
            DependencyProperty.Register("Direction",
                typeof(ArrowDirection),
                typeof(ScrollBarButtonChrome),
                new UIPropertyMetadata(ArrowDirection.Left));

        /// <summary>
        /// This is registered separately from the VisualStyle of ObrotroButtonChrome. Because the
        /// two are distinct properties, a setter targeting one has no effect on the other.
        /// </summary>
        public static readonly DependencyProperty VisualStyleProperty =
            DependencyProperty.Register("VisualStyle",
                typeof(VisualStyle),
                typeof(ScrollBarButtonChrome),
                new UIPropertyMetadata(VisualStyle.Light));

        static ScrollBarButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollBarButtonChrome), new FrameworkPropertyMetadata(typeof(ScrollBarButtonChrome)));
        }

        public ArrowDirection Direction
        {
            get { return (ArrowDirection)this.GetValue(DirectionProperty); }
            set { this.SetValue(DirectionProperty, value); }
        }

        public VisualStyle VisualStyle
        {
            get { return (VisualStyle)this.GetValue(VisualStyleProperty); }
            set { this.SetValue(VisualStyleProperty, value); }
        }
    }
}
