/*
 * Scans an assembly for views marked with DataTemplatedAttribute. For each one, it registers in
 * the application's resources a DataTemplate that builds that view for the named view model type.
 */
namespace Obrotro.Console.CommonControls
{
    using System.Reflection;
    using System.Windows;

    /// <summary>
    /// Makes each view marked [DataTemplated(typeof(ViewModel))] the data template of its view model, application-wide.
    /// </summary>
    public static class AutoDataTemplateResourceDictionary
    {
        public static void LoadAutoDataTemplates(Assembly assembly)
        {
            // GetTypes throws ReflectionTypeLoadException if any type in the assembly can't be
            // loaded, and then no template is registered.
            foreach (var view in assembly.GetTypes())
            {
                foreach (DataTemplatedAttribute attribute in view.GetCustomAttributes(typeof(DataTemplatedAttribute), false))
                {
                    var template = new DataTemplate(attribute.ViewModelType) { VisualTree = new FrameworkElementFactory(view) };
                    // Keyed by DataTemplateKey, the template applies wherever a view model of that
                    // type is shown. A later view naming the same type overwrites an earlier one.
                    // Needs Application.Current to exist.
                    Application.Current.Resources[new DataTemplateKey(attribute.ViewModelType)] = template;
                }
            }
        }
    }
}
