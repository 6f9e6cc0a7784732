using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// A simple dictionary wrapper that allows strong typing, default values but can be serialized easily
    /// </summary>
    public sealed class PropertyBag : INotifyPropertyChanged
    {
        /// <summary>
        /// Per-instance id taken from a shared counter. It is used only to order the locks in
        /// Duplicate.
        /// </summary>
        readonly int _guid;
        readonly PropertyCollection _propertyCollection = new PropertyCollection();
        readonly object _sync = new object();

        static int _nextId;

        public PropertyBag()
        {
            // Interlocked keeps ids unique when bags are created on several threads.
            _guid = Interlocked.Increment(ref _nextId);
        }

        /// <summary>
        /// Sets a value in the bag.
        /// </summary>
        /// <returns><c>true</c> if the supplied value did not equal the original; otherwise, <c>false</c></returns>
        public bool Set<T>(string name, T value)
        {
            // Read, compare and write happen under one lock. Get takes the same lock again, which
            // Monitor allows.
            lock (_sync)
            {
                T orig = Get<T>(name);
                // A value equal to the current one does nothing and returns false. A missing name
                // reads as default(T), so Set("x", 0) on an empty bag stores nothing.
                if (AreEqual(value, orig))
                {
                    return false;
                }

                _propertyCollection[name] = value;
            }

            // Raised after the lock is released, so handlers run without _sync held.
            OnPropertyChanged(name);

            return true;
        }

        /// <summary>
        /// Automatically uses caller method name as the property name.
        /// </summary>
        /// <returns><c>true</c> if the supplied value did not equal the original; otherwise, <c>false</c></returns>
        public bool SetAuto<T>(T value, [CallerMemberName] string caller = null)
        {
            // CallerMemberName fills this in at compile time. It is null only when a caller passes
            // null explicitly.
            if (caller == null)
            {
                throw new ArgumentNullException("caller", "caller must not be null, are you compiling with vs2012?");
            }
            return Set(caller, value);
        }

        /// <summary>
        /// Automatically uses caller method name as the property name.
        /// </summary>
        public T GetAuto<T>([CallerMemberName] string caller = null)
        {
            if (caller == null)
            {
                throw new ArgumentNullException("caller", "caller must not be null, are you compiling with vs2012?");
            }
            return Get<T>(caller);
        }

        /// <summary>
        /// Automatically uses caller method name as the property name.
        /// </summary>
        public T GetAuto<T>(T defaultValue, [CallerMemberName] string caller = null)
        {
            if (caller == null)
            {
                throw new ArgumentNullException("caller", "caller must not be null, are you compiling with vs2012?");
            }
            return Get(caller, defaultValue);
        }

        /// <summary>
        /// Uses reflection to automatically generate the property name (e.g. x => x.SnapIn.Name).
        /// </summary>
        /// <returns><c>true</c> if the value was updated; otherwise, <c>false</c></returns>
        public bool Set<T>(Expression<Func<T>> expression, T value)
        {
            return Set(ReflectionUtilities.GetPropertyName(expression), value);
        }

        /// <summary>
        /// Gets a strongly typed value from the bag. If name doesn't exist, defaults to default(T)
        /// </summary>
        public T Get<T>(string name)
        {
            return Get(name, default(T));
        }

        /// <summary>
        /// Gets a strongly typed value from bag. If key doesn't exist, defaults to the supplied value.
        /// </summary>
        public T Get<T>(string name, T defaultValue)
        {
            lock (_sync)
            {
                // A missing name or a stored null gives defaultValue. A stored value of another
                // type throws InvalidCastException, for example an int stored and read with
                // Get<long>.
                return (T)(_propertyCollection[name] ?? defaultValue);
            }
        }

        /// <summary>
        /// Uses reflection to automatically generate the property name (e.g. x => x.SnapIn.Name).
        /// </summary>
        public T Get<T>(Expression<Func<T>> expression)
        {
            return Get<T>(ReflectionUtilities.GetPropertyName(expression));
        }

        public void Duplicate(PropertyBag other)
        {
            // Both bags are always locked lower id first, so two threads duplicating in opposite
            // directions cannot deadlock.
            if (_guid < other._guid)
            {
                lock (_sync)
                {
                    lock (other._sync)
                    {
                        DuplicateInternal(other);
                    }
                }
            }
            else
            {
                //Keep the thread safe locking order in each thread (avoid deadlock)
                lock (other._sync)
                {
                    lock (_sync)
                    {
                        DuplicateInternal(other);
                    }
                }
            }
        }

        void DuplicateInternal(PropertyBag other)
        {
            // Makes this bag match other. Names other lacks are reset to null and the rest are
            // copied. Events here fire while both locks are held.
            var sourcePropertiesName = _propertyCollection.Keys.Cast<string>();
            var destinationPropertiesName = other._propertyCollection.Keys.Cast<string>().ToList();

            var removedList = sourcePropertiesName.Except(destinationPropertiesName).ToList();
            foreach (var name in removedList)
            {
                // Don't raise the event unless something actually changed
                if (!IsDefault(_propertyCollection[name]))
                {
                    _propertyCollection[name] = null;
                    OnPropertyChanged(name);
                }
            }

            foreach (var name in destinationPropertiesName)
            {
                // Updates and additions
                if (!AreEqual(other._propertyCollection[name], this._propertyCollection[name]))
                {
                    this._propertyCollection[name] = other._propertyCollection[name];
                    OnPropertyChanged(name);
                }
            }
        }

        static bool AreEqual(object left, object right)
        {
            // Reference identity; this also covers both sides being null.
            if (left == right) return true;
            if (left == null || right == null) return false;

            Type type = left.GetType();
            if (type != right.GetType()) return false;
            // Value types and strings compare with Equals. A new but equal object of another
            // reference type always counts as a change.
            if (type.IsValueType || type == typeof(string))
            {
                if (Equals(left, right))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsDefault(object o)
        {
            if (o == null)
                return true;

            Type t = o.GetType();
            // Compares against the type's default instance, such as 0 or false. A non-null
            // reference value is never treated as default.
            return t.IsValueType && Equals(o, Activator.CreateInstance(t));
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
