namespace Obrotro.Fma.Sdk.ServiceCore {
    /// <summary>
    /// Represents a pair of types such that if these were represented using
    /// functional notation, we'd be looking at <c>Either&lt;TLeft, TRight&gt;</c>
    /// </summary>
    /// <typeparam name="TLeft">The first type of the pair</typeparam>
    /// <typeparam name="TRight">The second type of the pair</typeparam>
    public abstract class Either<TLeft, TRight> {
        /// <summary>
        /// Private constructor, so Left and Right are the only possible cases.
        /// </summary>
        private Either() {
        }

        /// <summary>
        /// Gets a value indicating whether this instance is left.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is left; otherwise, <c>false</c>.
        /// </value>
        public bool IsLeft => this is Left;

        /// <summary>
        /// Gets a value indicating whether this instance is right.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is right; otherwise, <c>false</c>.
        /// </value>
        public bool IsRight => this is Right;

        /// <summary>
        /// Reading the side not held gives default, not an exception; check IsLeft or IsRight
        /// first.
        /// </summary>
        public abstract TLeft AsLeft { get; }

        public abstract TRight AsRight { get; }

        public static Either<TLeft, TRight> CreateLeft(TLeft item) {
            return new Left(item);
        }

        public static Either<TLeft, TRight> CreateRight(TRight item) {
            return new Right(item);
        }

        /// <summary>
        /// Constructor is internal, so outside code builds instances only through CreateLeft.
        /// </summary>
        public class Left : Either<TLeft, TRight> {
            internal Left(TLeft item) {
                this.Item = item;
            }

            public TLeft Item { get; private set; }

            public override TLeft AsLeft { get => Item; }

            public override TRight AsRight { get => default; }
        }

        /// <summary>
        /// Constructor is internal, so outside code builds instances only through CreateRight.
        /// </summary>
        public class Right : Either<TLeft, TRight> {
            internal Right(TRight item) {
                this.Item = item;
            }

            public TRight Item { get; private set; }

            public override TLeft AsLeft { get => default; }

            public override TRight AsRight { get => Item; }
        }
    }
}
