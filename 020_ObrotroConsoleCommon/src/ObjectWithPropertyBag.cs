using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Obrotro.Console.Common {
    /// <summary>
    /// A base class that uses a PropertyBag to provide INotifyPropertyChanged support.
    /// </summary>
    public abstract class ObjectWithPropertyBag : INotifyPropertyChanged {

        private PropertyBag _propertyBag;

        /// <summary>
        /// Constructs a new, initialized ObjectWithPropertyBag.
        /// </summary>
        protected ObjectWithPropertyBag() {
            _propertyBag = new PropertyBag();
            // Changes in the bag are re-raised with this object as the sender.
            _propertyBag.PropertyChanged += PropertyBagPropertyChanged;
        }

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Create a shallow clone of this ObjectWithPropertyBag.
        /// </summary>
        protected ObjectWithPropertyBag CloneObjectWithPropertyBag() {
            var clone = (ObjectWithPropertyBag)MemberwiseClone();
            // MemberwiseClone copies the event's delegate field. Clearing it stops the clone from
            // notifying the original's subscribers.
            clone.PropertyChanged = null;
            // Without this, the clone would share the original's bag.
            clone.ClonePropertyBag();
            return clone;
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property) {
            // A lambda such as () => Name supplies the property name without a string literal.
            string propertyName = ReflectionUtilities.GetPropertyName(property);
            OnPropertyChanged(propertyName);
        }

        private void PropertyBagPropertyChanged(object sender, PropertyChangedEventArgs e) {
            OnPropertyChanged(e.PropertyName);
        }

        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void ClonePropertyBag() {
            _propertyBag.PropertyChanged -= PropertyBagPropertyChanged;
            PropertyBag oldBag = _propertyBag;
            _propertyBag = new PropertyBag();
            // The values are copied before subscribing, so the copy raises no PropertyChanged on
            // the clone.
            _propertyBag.Duplicate(oldBag);
            _propertyBag.PropertyChanged += PropertyBagPropertyChanged;
        }

        protected PropertyBag PropertyBag {
            get { return _propertyBag; }
        }
    }
}
