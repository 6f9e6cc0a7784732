/*
 * Concrete check box chrome that only sets its own default style key; the check-state handling
 * comes from CheckBoxChromeBase.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;

    public class CheckBoxChrome : CheckBoxChromeBase
    {
        static CheckBoxChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckBoxChrome), new FrameworkPropertyMetadata(typeof(CheckBoxChrome)));
        }

        public CheckBoxChrome()
        {
        }
    }
}
