/*
 * Holds a string argument value and reports its type as "string" rather than the base class's
 * "System.String".
 */
namespace BriveTor.ASM.Tools.PEDotNumper.DotNetArguments
{
    public class DotNetStringArgument : BriveTor.ASM.Tools.PEDotNumper.MethodParams.DotNetArgumentBase<System.String>
    {
        public override string GetParamType()
        {
            return "string";
        }
    }
}
