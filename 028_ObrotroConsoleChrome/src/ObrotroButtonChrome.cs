/*
 * Holds two chrome types: a button chrome that adds type, access-key and visual-style settings on
 * top of the ButtonChromeBase states, and a logo control with a colour choice. None of the added
 * properties registers a change callback, so none of them reruns UpdateStates. Each static
 * constructor points the default style key at its own type.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ObrotroButtonChrome : ButtonChromeBase
    {
        /// <summary>
        /// Defaults to Button and only stores the value.
        /// </summary>
        public static readonly DependencyProperty ButtonTypeProperty =
            DependencyProperty.Register("ButtonType",
                typeof(ButtonType),
                typeof(ObrotroButtonChrome),
                new UIPropertyMetadata(ButtonType.Button));

        /// <summary>
        /// This is registered with plain PropertyMetadata rather than UIPropertyMetadata. It
        /// defaults to false and only stores the value.
        /// </summary>
        public static readonly DependencyProperty RecognizesAccessKeyProperty =
            DependencyProperty.Register("RecognizesAccessKey",
                typeof(bool),
                typeof(ObrotroButtonChrome),
                new PropertyMetadata(false));

        /// <summary>
        /// This registration is owned by this type. The same-named properties on the scroll bar
        /// chromes are separate properties, so setting one does not affect the others.
        /// </summary>
        public static readonly DependencyProperty VisualStyleProperty =
            DependencyProperty.Register("VisualStyle",
                typeof(VisualStyle),
                typeof(ObrotroButtonChrome),
                new UIPropertyMetadata(VisualStyle.Light));

        static ObrotroButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ObrotroButtonChrome), new FrameworkPropertyMetadata(typeof(ObrotroButtonChrome)));
        }

        public ButtonType ButtonType
        {
            get { return (ButtonType)this.GetValue(ButtonTypeProperty); }
            set { this.SetValue(ButtonTypeProperty, value); }
        }

        public bool RecognizesAccessKey
        {
            get { return (bool)this.GetValue(RecognizesAccessKeyProperty); }
            set { this.SetValue(RecognizesAccessKeyProperty, value); }
        }

        public VisualStyle VisualStyle
        {
            get { return (VisualStyle)this.GetValue(VisualStyleProperty); }
            set { this.SetValue(VisualStyleProperty, value); }
        }
    }

    /// <summary>
    /// A non-content control whose only setting is a logo colour.
    /// </summary>
    public class ObrotroLogoChrome : Control
    {
        /// <summary>
        /// Defaults to Grey.
        /// </summary>
        public static readonly DependencyProperty LogoColorProperty =
            DependencyProperty.Register("LogoColor",
                typeof(LogoColor),
                typeof(ObrotroLogoChrome),
                new UIPropertyMetadata(LogoColor.Grey));

        static ObrotroLogoChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ObrotroLogoChrome), new FrameworkPropertyMetadata(typeof(ObrotroLogoChrome)));
        }

        public LogoColor LogoColor
        {
            get { return (LogoColor)this.GetValue(LogoColorProperty); }
            set { this.SetValue(LogoColorProperty, value); }
        }
    }
}
