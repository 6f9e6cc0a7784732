using System.Linq.Expressions;

namespace Obrotro.Ica.Tools.IcaConfiguration.Utils
{
    public static class TypeInspection
    {
        /// <summary>The name of the member that a lambda such as () => Property reads.</summary>
        public static string NameOf(LambdaExpression expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
