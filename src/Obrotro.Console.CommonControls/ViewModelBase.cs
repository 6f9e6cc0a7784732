namespace Obrotro.Console.CommonControls
{
    using System;
    using System.Linq.Expressions;
    using Obrotro.Console.Common;
    using Unity;

    /// <summary>
    /// Base of the console's view models: properties kept in a property bag, and the application's container.
    /// </summary>
    public abstract class ViewModelBase : ObjectWithPropertyBag
    {
        protected ViewModelBase(IUnityContainer container)
        {
            Container = container;
        }

        public IUnityContainer Container { get; }

        protected void RegisterOnPropertyChangedHandler<T>(Expression<Func<T>> property, Action handler)
        {
            PropertyChangedHandlers.Register(this, property, handler);
        }
    }
}
