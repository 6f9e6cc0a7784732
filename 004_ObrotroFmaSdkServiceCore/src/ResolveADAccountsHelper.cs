/*
 * Bundles four caller-supplied delegates over items of type T and exposes each through a read-only
 * property; the class stores them but never invokes any itself.
 */
namespace Obrotro.Fma.Sdk.ServiceCore
{
    using System;

    public class ResolveADAccountsHelper<T>
    {
        private readonly Func<string, string> comparisonBuilder;
        /// <summary>
        /// Maps an item to a pair of strings; it is passed as the last constructor argument, not
        /// second, so check argument order at call sites.
        /// </summary>
        private readonly Func<T, Tuple<string, string>> domainAndControllerHint;
        private readonly Func<T, string> selector;
        private readonly Action<T, string, string, Guid> setter;

        /// <summary>
        /// Each delegate is stored as given with no null check, so a null argument only fails later
        /// when a caller invokes that property's value.
        /// </summary>
        public ResolveADAccountsHelper(Func<string, string> comparisonBuilder, Func<T, string> selector, Action<T, string, string, Guid> setter, Func<T, Tuple<string, string>> domainAndControllerHint)
        {
            this.comparisonBuilder = comparisonBuilder;
            this.domainAndControllerHint = domainAndControllerHint;
            this.selector = selector;
            this.setter = setter;
        }

        public Func<string, string> ComparisonBuilder
        {
            get
            {
                return this.comparisonBuilder;
            }
        }

        public Func<T, string> Selector
        {
            get
            {
                return this.selector;
            }
        }

        public Action<T, string, string, Guid> Setter
        {
            get
            {
                return this.setter;
            }
        }

        public Func<T, Tuple<string, string>> DomainAndControllerHint
        {
            get
            {
                return this.domainAndControllerHint;
            }
        }
    }
}
