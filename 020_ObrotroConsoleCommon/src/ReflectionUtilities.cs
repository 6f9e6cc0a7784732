using System;
using System.Linq.Expressions;

namespace Obrotro.Console.Common
{
    public static class ReflectionUtilities
    {
        /// <summary>The name of the property that a lambda such as () => Name reads.</summary>
        public static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
