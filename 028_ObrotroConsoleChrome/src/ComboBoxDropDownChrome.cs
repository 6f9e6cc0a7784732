/*
 * A drop-down chrome whose only addition to ContentControl is a style choice, together with its
 * own default style key.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class ComboBoxDropDownChrome : ContentControl
    {
        /// <summary>
        /// Defaults to Light. No change callback is registered, so setting it runs no code in this
        /// class.
        /// </summary>
        public static readonly DependencyProperty ComboBoxStyleProperty = DependencyProperty.Register("ComboBoxStyle",
            typeof(ComboBoxStyle),
            typeof(ComboBoxDropDownChrome),
            new UIPropertyMetadata(ComboBoxStyle.Light));

        static ComboBoxDropDownChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ComboBoxDropDownChrome), new FrameworkPropertyMetadata(typeof(ComboBoxDropDownChrome)));
        }

        public ComboBoxStyle ComboBoxStyle
        {
            get { return (ComboBoxStyle)this.GetValue(ComboBoxStyleProperty); }
            set { this.SetValue(ComboBoxStyleProperty, value); }
        }
    }
}
