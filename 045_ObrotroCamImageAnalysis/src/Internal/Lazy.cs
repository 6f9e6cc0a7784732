namespace Obrotro.Cam.ImageAnalysis.Internal
{
    using System;

    /// <summary>
    /// Provides support for lazy initialization.
    /// </summary>
    internal sealed class Lazy<T>
    {
        /// <summary>
        /// The synchronization object for checking whether the factory has been executed.
        /// </summary>
        private readonly object _factorySyncObject = new object();

        /// <summary>
        /// The factory function that creates a value
        /// </summary>
        private readonly Func<T> _factory;

        /// <summary>
        /// A flag indicating whether the factory has been called.
        /// </summary>
        private volatile bool _factoryExecuted;
        
        /// <summary>
        /// The exception caused by the factory execution.
        /// </summary>
        private Exception _factoryException;

        /// <summary>
        /// A flag indicating whether a value has been created.
        /// </summary>
        private bool _isValueCreated;

        /// <summary>
        /// The value returned by the factory.
        /// </summary>
        private T _value;

        /// <summary>
        /// Initializes a new instance of the <see cref="Lazy&lt;T>"/> class.
        /// </summary>
        /// <param name="factory">The factory function used to create a value.</param>
        public Lazy(Func<T> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Gets a value indicating whether a value has been created.
        /// </summary>
        public bool IsValueCreated
        {
            get { return _isValueCreated; }
        }

        /// <summary>
        /// Gets the value returned by the factory.
        /// </summary>
        public T Value
        {
            get
            {
                if (!_factoryExecuted)
                {
                    lock (_factorySyncObject)
                    {
                        if (!_factoryExecuted)
                        {
                            // The flag is set once the factory has run, so a throwing factory is
                            // never retried; every later read rethrows the same stored exception.
                            try
                            {
                                _value = _factory();
                                _isValueCreated = true;
                            }
                            catch (Exception exception)
                            {
                                _factoryException = exception;
                            }
                            _factoryExecuted = true;
                        }
                    }
                }

                // Checked outside the lock on every read, so callers racing the first creation all
                // see the same failure once it is recorded.
                if (_factoryException != null)
                {
                    // Rethrowing the stored exception object resets its stack trace to this point.
                    throw _factoryException;
                }

                return _value;
            }
        }
    }
}
