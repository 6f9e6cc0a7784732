using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>A trace context: the caller's place and key/value pairs that lead the trace line.</summary>
    public class TC : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        /// <summary>The pairs added on this thread that lead its next trace line.</summary>
        [System.ThreadStatic]
        private static TC pending;

        public TC()
        {
        }

        public TC(int line, string member, string file)
            : this(null, line, member, file)
        {
        }

        public TC(string tcms, int line, string member, string file)
        {
            if (!string.IsNullOrEmpty(tcms))
            {
                Put("tcms", tcms);
            }

            Put("at", string.Concat(file, ":", line.ToString(System.Globalization.CultureInfo.InvariantCulture), " ", member));
        }

        public static implicit operator TC(string tcms)
        {
            var context = new TC();
            if (!string.IsNullOrEmpty(tcms))
            {
                context.Put("tcms", tcms);
            }

            return context;
        }

        /// <summary>Adds a key to this thread's context, which leads the next trace line of a TraceModule.</summary>
        public static void Add(string key)
        {
            Add(key, null);
        }

        /// <summary>Adds a pair to this thread's context, which leads the next trace line of a TraceModule.</summary>
        public static void Add(string key, string value)
        {
            (pending = pending ?? new TC()).Put(key, value);
        }

        /// <summary>This thread's context as text, emptied.</summary>
        internal static string TakePending()
        {
            string text = pending?.ToString() ?? string.Empty;
            pending = null;
            return text;
        }

        internal void Put(string key, string value)
        {
            items.Add(new KeyValuePair<string, string>(key, value));
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>The pairs as "[key=value] " text, empty when there are none.</summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var item in items)
            {
                text.Append('[').Append(item.Key);
                if (item.Value != null)
                {
                    text.Append('=').Append(item.Value);
                }

                text.Append("] ");
            }

            return text.ToString();
        }
    }

    /// <summary>The pairs of a context built with a collection initializer: new TC { "key", { "key", "value" } }.</summary>
    public static class TCInitializer
    {
        public static void Add(this TC context, string key)
        {
            context.Put(key, null);
        }

        public static void Add(this TC context, string key, string value)
        {
            context.Put(key, value);
        }
    }
}
