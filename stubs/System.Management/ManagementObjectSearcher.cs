// Stand-in for System.Management.ManagementObjectSearcher and ManagementObjectCollection: a WQL select run
// against the classes registered with the WMI stand-in (WmiRepository.cs). As in WMI, the query runs when
// the collection is first read, so a missing class fails there.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// A searcher only records scope, query and options; Get defers the query to the first read of
    /// the collection and then keeps that one result, and Options are never consulted, unlike WMI,
    /// which honours settings such as EnumerateDeep and ReturnImmediately.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this(new ManagementScope(), new ObjectQuery())
        {
        }

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(), query)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope, query, null)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
            : this(new ManagementScope(scope), new ObjectQuery(queryString), options)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            Scope = scope ?? new ManagementScope();
            Query = query;
            Options = options ?? new EnumerationOptions();
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            var scope = Scope;
            var query = Query.QueryString;
            return new ManagementObjectCollection(() => WmiRepository.Query(scope, query));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly Func<List<ManagementBaseObject>> run;
        List<ManagementBaseObject> items;

        internal ManagementObjectCollection(Func<List<ManagementBaseObject>> run)
        {
            this.run = run;
        }

        List<ManagementBaseObject> Items => items ?? (items = run());

        public int Count => Items.Count;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(Items);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Dispose releases nothing here; the real collection frees its underlying WMI enumerator.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> items;
            int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current => items[index];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++index < items.Count;

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }
}
