/*
 * A content control for a track that carries an orientation and a visual style and is
 * non-focusable by default. It derives from ContentControl, so it has no visual-state logic, and
 * its properties only hold values.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ScrollBarTrackChrome : ContentControl
    {
        /// <summary>
        /// Defaults to Vertical. This registration is independent of ScrollBarThumbChrome's
        /// Orientation.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation",
                typeof(Orientation),
                typeof(ScrollBarTrackChrome),
                new UIPropertyMetadata(Orientation.Vertical));
        
        /// <summary>
        /// Defaults to Light. This registration is owned by this type alone.
        /// </summary>
        public static readonly DependencyProperty VisualStyleProperty =
            DependencyProperty.Register("VisualStyle",
                typeof(VisualStyle),
                typeof(ScrollBarTrackChrome),
                new UIPropertyMetadata(VisualStyle.Light));

        static ScrollBarTrackChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollBarTrackChrome), new FrameworkPropertyMetadata(typeof(ScrollBarTrackChrome)));
            // Overriding the metadata default, rather than assigning Focusable in a constructor,
            // makes false the default for every instance while a style setter can still change it.
            UIElement.FocusableProperty.OverrideMetadata(typeof(ScrollBarTrackChrome), new FrameworkPropertyMetadata(false));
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
