namespace Obrotro.Fma.Sdk.ServiceCore {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Factory that turns a null value into Nothing, so a Just made here never wraps null.
    /// </summary>
    public static class Maybe {
        /// <summary>
        /// Gets the instance representing the lack of value.
        /// </summary>
        /// <typeparam name="T">The type of the wrapped optional value.</typeparam>
        /// <returns>The instance representing the lack of value.</returns>
        public static Maybe<T> Nothing<T>() {
            return Maybe<T>.Nothing;
        }

        /// <summary>
        /// Create an instance of <see cref="Maybe{T}"/>
        /// </summary>
        /// <typeparam name="T">The type of the wrapped optional value.</typeparam>
        /// <param name="value">The optional value to wrap.</param>
        /// <returns>An instance of <see cref="Maybe{T}"/></returns>
        public static Maybe<T> Just<T>(T value) {
            // Boxing check: a null reference or an empty Nullable gives Nothing; value types
            // otherwise always give Just.
            if (value is null)
                return Maybe<T>.Nothing;
            else
                return Maybe<T>.Just(value);
        }
    }

    /// <summary>
    /// Implements an option/maybe monad.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class Maybe<T> {
        /// <summary>
        /// One shared Nothing per T, so every empty instance of a type is the same object.
        /// </summary>
        private static readonly Maybe<T> nothing = new NothingValue();
        /// <summary>
        /// Holds zero or one item; every member reads the value through this collection.
        /// </summary>
        private readonly ICollection<T> enumerable;

        /// <summary>
        /// Initializes a new instance of the <see cref="Maybe{T}"/> class.
        /// </summary>
        protected Maybe() {
            // Empty read-only list, so Value throws and ForEach does nothing.
            this.enumerable = new ReadOnlyCollection<T>(Enumerable.Empty<T>().ToList());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Maybe{T}"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        protected Maybe(T value) {
            // Single-item list; Value returns that item through Single.
            this.enumerable = new ReadOnlyCollection<T>(Enumerable.Repeat(value, 1).ToList());
        }

        /// <summary>
        /// Gets the instance representing the lack of value.
        /// </summary>
        /// <value>
        /// The nothing.
        /// </value>
        internal static Maybe<T> Nothing => nothing;

        /// <summary>
        /// Gets the value. Will throw an exception if there is no value available.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public T Value => this.enumerable.Single();

        /// <summary>
        /// Gets the object as an enumerable.
        /// </summary>
        /// <value>
        /// The object as an enumerable.
        /// </value>
        public IEnumerable<T> AsEnumerable => this.enumerable;

        /// <summary>
        /// Gets a value indicating whether this instance is just.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is just; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsJust { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is nothing.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is nothing; otherwise, <c>false</c>.
        /// </value>
        public abstract bool IsNothing { get; }

        /// <summary>
        /// Executes the provided operation if the value is a just and the fallback if the value is a nothing.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="fallback">The fallback.</param>
        public abstract void ForEachOrElse(Action<T> operation, Action fallback);

        /// <summary>
        /// Executes the provided operation on the value if one is present.
        /// </summary>
        public void ForEach(Action<T> operation) {
            // Runs zero or one time, so no check of IsJust is needed.
            foreach (var item in this.enumerable) {
                operation(item);
            }
        }

        /// <summary>
        /// Map from a <see cref="Maybe&lt;T&gt;"/> to a <see cref="Maybe&lt;TOut&gt;"/>
        /// </summary>
        /// <typeparam name="TOut">The type of the mapped value.</typeparam>
        /// <param name="map">The mapping function.</param>
        /// <returns></returns>
        public Maybe<TOut> Select<TOut>(Func<T, TOut> map) {
            // Result passes through Maybe.Just, so a map that returns null yields Nothing, not a
            // Just of null.
            if (this.enumerable.Any()) {
                return Maybe.Just(map(this.Value));
            } else {
                return Maybe.Nothing<TOut>();
            }
        }

        /// <summary>
        /// Keeps the value only if it satisfies the filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        public Maybe<T> Where(Func<T, bool> filter) {
            // Filter is called only when a value exists; on a pass the same instance comes back.
            if (this.enumerable.Any() && filter(this.Value)) {
                return this;
            } else {
                return Maybe.Nothing<T>();
            }
        }

        /// <summary>
        /// Gets the actual object of the value if present; otherwise gets the default value.
        /// </summary>
        /// <param name="value">The actual object if it was available</param>
        /// <returns>True if a value was retrieved; otherwise false</returns>
        public abstract bool TryGetValue(out T value);

        /// <summary>
        /// Create an instance of <see cref="Maybe{T}"/>
        /// </summary>
        /// <param name="value">The value to wrap.</param>
        /// <returns>An instance of <see cref="Maybe{T}"/>.</returns>
        internal static Maybe<T> Just(T value) {
            // Does not check for null, unlike Maybe.Just; internal so callers get the null check.
            return new JustValue(value);
        }

        private class NothingValue : Maybe<T> {
            public override bool IsJust => false;

            public override bool IsNothing => true;

            /// <inheritdoc />
            public override void ForEachOrElse(Action<T> operation, Action fallback) {
                // Operation is never called here.
                fallback();
            }

            /// <inheritdoc />
            public override bool TryGetValue(out T value) {
                // Output is default(T), e.g. 0 for int or null for a reference type.
                value = default(T);
                return false;
            }
        }

        private class JustValue : Maybe<T> {
            public JustValue(T value) : base(value) {
            }

            /// <inheritdoc />
            public override bool IsJust => true;

            /// <inheritdoc />
            public override bool IsNothing => false;

            /// <inheritdoc />
            public override void ForEachOrElse(Action<T> operation, Action fallback) {
                operation(this.Value);
            }

            /// <inheritdoc />
            public override bool TryGetValue(out T value) {
                value = this.Value;
                return true;
            }
        }
    }
}
