namespace Obrotro.MetaInstaller.UI
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Finds elements in the visual tree of a WPF element.
    /// </summary>
    public static class WpfExtensions
    {
        /// <summary>
        /// The first element of type T below the given one (depth first), or null.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T ?? child.FindVisualChild<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
