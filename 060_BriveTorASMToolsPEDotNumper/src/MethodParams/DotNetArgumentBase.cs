/*
 * Describes a captured method argument as two strings: its type name and its value text. The
 * generic subclass stores a typed Value and derives both strings from it.
 */
namespace BriveTor.ASM.Tools.PEDotNumper.MethodParams
{
    public abstract class DotNetArgumentBase
    {
        public abstract string GetParamType();

        public abstract string GetValueString();
    }

    public abstract class DotNetArgumentBase<T> : DotNetArgumentBase
    {
        public T Value { get; set; }
        public override string GetParamType()
        {
            return typeof(T).ToString();
        }
        public override string GetValueString()
        {
            // A null Value gives a null value string, not an empty one.
            return Value != null ? Value.ToString() : null;
        }
    }
}
