/*
 * A control that carries a page title, a current-page flag and a mouse-over flag for an
 * arrow-shaped page marker. It derives from Control rather than ButtonChromeBase, so it has no
 * visual-state logic. None of its properties registers a change callback, so it only holds values
 * for its style.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class PropertyPageArrowChrome : Control
    {
        /// <summary>
        /// Defaults to null, so an unset title is null rather than an empty string.
        /// </summary>
        public static readonly DependencyProperty PageTitleProperty =
            DependencyProperty.Register("PageTitle",
                typeof(string),
                typeof(PropertyPageArrowChrome),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsCurrentPageProperty = DependencyProperty.Register("IsCurrentPage",
            typeof(bool),
            typeof(PropertyPageArrowChrome),
            new UIPropertyMetadata(false));

        /// <summary>
        /// This is a separate registration from ButtonChromeBase.RenderMouseOver. Setting it here
        /// changes no visual state because this class has no UpdateStates.
        /// </summary>
        public static readonly DependencyProperty RenderMouseOverProperty = DependencyProperty.Register("RenderMouseOver",
            typeof(bool),
            typeof(PropertyPageArrowChrome),
            new UIPropertyMetadata(false));

        static PropertyPageArrowChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(PropertyPageArrowChrome), new FrameworkPropertyMetadata(typeof(PropertyPageArrowChrome)));
        }

        public string PageTitle
        {
            get { return (string)this.GetValue(PageTitleProperty); }
            set { this.SetValue(PageTitleProperty, value); }
        }

        public bool IsCurrentPage
        {
            get { return (bool)this.GetValue(IsCurrentPageProperty); }
            set { this.SetValue(IsCurrentPageProperty, value); }
        }

        public bool RenderMouseOver
        {
            get { return (bool)this.GetValue(RenderMouseOverProperty); }
            set { this.SetValue(RenderMouseOverProperty, value); }
        }
    }
}
