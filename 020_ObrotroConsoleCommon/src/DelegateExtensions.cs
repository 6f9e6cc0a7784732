using System;
using System.Reflection;

namespace Obrotro.Console.Common
{
    public static class DelegateExtensions
    {
        /// <summary>
        /// Forms a display name for the delegate in question
        /// </summary>
        /// <param name="thisDelegate">delegate to inspect</param>
        /// <returns>String representing a display name for a delegate</returns>
        public static string GetDisplayName(this Delegate thisDelegate)
        {
            // A null delegate gives "<NULL>", so callers can log without checking first.
            if (thisDelegate == null)
            {
                return "<NULL>";
            }

            MethodInfo methodInfo = thisDelegate.Method;

            // Full declaring type name, a dot, then the method name. Example:
            // "System.Console.WriteLine".
            return methodInfo.DeclaringType + "." + methodInfo.Name;
        }
    }
}
