/*
 * Button chrome that adds a selection-style choice to the ButtonChromeBase visual states and sets
 * its own default style key.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public class HighlightChrome : ButtonChromeBase
    {
        /// <summary>
        /// Defaults to Graduated. No change callback is registered, so changing it does not rerun
        /// UpdateStates.
        /// </summary>
        public static readonly DependencyProperty SelectionStyleProperty = DependencyProperty.Register("SelectionStyle",
            typeof(SelectionStyle),
            typeof(HighlightChrome),
            new UIPropertyMetadata(SelectionStyle.Graduated));

        static HighlightChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(HighlightChrome), new FrameworkPropertyMetadata(typeof(HighlightChrome)));
        }

        public SelectionStyle SelectionStyle
        {
            get { return (SelectionStyle)this.GetValue(SelectionStyleProperty); }
            set { this.SetValue(SelectionStyleProperty, value); }
        }
    }
}
