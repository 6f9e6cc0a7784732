namespace Obrotro.MetaInstaller.UI.Common.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq.Expressions;
    using System.Reflection;
    using Obrotro.Console.CommonControls;

    /// <summary>
    /// Base of the wizard's view models: property change notification, set-and-notify helpers, and handlers run when a
    /// property (of this object or of an object that one of its properties holds) changes.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            OnPropertyChanged(PropertyChangedHandlers.MemberOf(property).Member.Name);
        }

        /// <summary>
        /// Sets the field and raises the change of the property when the value differs.
        /// </summary>
        public bool OnPropertyChanged<T>(ref T field, T value, Expression<Func<T>> property)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(property);
            return true;
        }

        /// <summary>
        /// Sets the property that <paramref name="target"/> names (on the object it is read from) and raises the change
        /// of <paramref name="property"/> when the value differs.
        /// </summary>
        public bool OnPropertyChanged<T>(Expression<Func<T>> target, T value, Expression<Func<T>> property)
        {
            if (EqualityComparer<T>.Default.Equals(target.Compile()(), value))
            {
                return false;
            }

            var member = PropertyChangedHandlers.MemberOf(target);
            var owner = member.Expression == null ? null : Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            if (member.Member is PropertyInfo propertyInfo)
            {
                propertyInfo.SetValue(owner, value, null);
            }
            else
            {
                ((FieldInfo)member.Member).SetValue(owner, value);
            }

            OnPropertyChanged(property);
            return true;
        }

        /// <summary>
        /// Runs <paramref name="handler"/> each time the property that <paramref name="property"/> names changes on the
        /// object that holds it.
        /// </summary>
        public void RegisterOnPropertyChangedHandler<T>(Expression<Func<T>> property, Action handler)
        {
            PropertyChangedHandlers.Register(this, property, handler);
        }
    }
}
