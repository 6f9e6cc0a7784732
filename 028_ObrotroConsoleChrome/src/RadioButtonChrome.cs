/*
 * Concrete radio button chrome that only sets its own default style key; the check-state handling
 * comes from CheckBoxChromeBase.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;

    public class RadioButtonChrome : CheckBoxChromeBase
    {
        static RadioButtonChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButtonChrome), new FrameworkPropertyMetadata(typeof(RadioButtonChrome)));
        }

        public RadioButtonChrome()
        {
        }
    }
}
