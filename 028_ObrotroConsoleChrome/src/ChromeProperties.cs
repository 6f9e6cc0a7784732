/*
 * Declares one inheritable attached flag that other chrome elements can read.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;

    /// <summary>
    /// Utility class which exposes attached dependency properties for Console chrome.
    /// </summary>
    public static class ChromeProperties
    {
        /// <summary>
        /// With the Inherits option, a value set on an ancestor flows down to its descendants
        /// unless one of them sets its own value. The default is true.
        /// </summary>
        public static readonly DependencyProperty ShowInsetProperty =
            DependencyProperty.RegisterAttached("ShowInset",
            typeof(bool),
            typeof(ChromeProperties),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// The obj argument is dereferenced directly, so it must not be null.
        /// </summary>
        public static bool GetShowInset(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowInsetProperty);
        }

        public static void SetShowInset(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowInsetProperty, value);
        }
    }
}
