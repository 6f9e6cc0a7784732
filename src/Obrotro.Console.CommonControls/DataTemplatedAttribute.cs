namespace Obrotro.Console.CommonControls
{
    using System;

    /// <summary>
    /// Marks a view as the data template of a view model type (see AutoDataTemplateResourceDictionary).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DataTemplatedAttribute : Attribute
    {
        public DataTemplatedAttribute(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; }
    }
}
