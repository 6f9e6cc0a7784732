using System;

namespace Obrotro.Monitor.Model.Attributes
{
    /// <summary>
    /// Names the key property of the entity class it decorates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class KeyAttribute : Attribute
    {
        public KeyAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The key property's name.
        /// </summary>
        public string Name { get; private set; }
    }
}
