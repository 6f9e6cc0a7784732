using System.Collections.Generic;
using System.Threading;

namespace Obrotro.Monitor.Repository.Extensions
{
    /// <summary>
    /// Sequence helpers of the read queries.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The items of the sequence, stopping with OperationCanceledException once the token is cancelled.
        /// </summary>
        public static IEnumerable<T> WithCancellation<T>(this IEnumerable<T> source, CancellationToken cancellationToken)
        {
            foreach (var item in source)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }
        }
    }
}
