using System;

namespace Obrotro.Fma.Sdk.Utilities.Functional
{
    /// <summary>Functional helpers on any value.</summary>
    public static class ObjectExtensions
    {
        /// <summary>Runs the action on the value and returns the value.</summary>
        public static T Do<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
