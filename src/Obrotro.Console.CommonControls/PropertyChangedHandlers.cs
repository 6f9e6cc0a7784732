namespace Obrotro.Console.CommonControls
{
    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;

    /// <summary>
    /// Runs a handler each time a property changes on the object that holds it: the view model itself (() => Name), or
    /// an object that one of its properties holds (() => Model.Name).
    /// </summary>
    public static class PropertyChangedHandlers
    {
        public static void Register<T>(INotifyPropertyChanged self, Expression<Func<T>> property, Action handler)
        {
            var member = MemberOf(property);
            var owner = member.Expression == null ? null : Expression.Lambda(member.Expression).Compile().DynamicInvoke() as INotifyPropertyChanged;
            var name = member.Member.Name;
            (owner ?? self).PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == name)
                {
                    handler();
                }
            };
        }

        public static MemberExpression MemberOf(LambdaExpression property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            return (MemberExpression)body;
        }
    }
}
