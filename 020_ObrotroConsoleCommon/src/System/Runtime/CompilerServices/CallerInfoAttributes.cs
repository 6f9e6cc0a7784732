/*
 * Declares the three caller-information attributes under the full names the C# compiler
 * recognises, so optional parameters marked with them receive the caller's member name, file path
 * or line number.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    public sealed class CallerMemberNameAttribute : Attribute
    {
        /// <summary>
        /// With an internal constructor, only this assembly can apply these attributes.
        /// </summary>
        internal CallerMemberNameAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    public sealed class CallerFilePathAttribute : Attribute
    {
        internal CallerFilePathAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    public sealed class CallerLineNumberAttribute : Attribute
    {
        internal CallerLineNumberAttribute()
        {
        }
    }
}
