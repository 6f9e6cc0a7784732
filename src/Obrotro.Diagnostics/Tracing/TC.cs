using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>A trace context: the caller's place and key/value pairs that lead the trace line.</summary>
    public class TC : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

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
                Add("tcms", tcms);
            }

            Add("at", string.Concat(file, ":", line.ToString(System.Globalization.CultureInfo.InvariantCulture), " ", member));
        }

        public static implicit operator TC(string tcms)
        {
            var context = new TC();
            if (!string.IsNullOrEmpty(tcms))
            {
                context.Add("tcms", tcms);
            }

            return context;
        }

        public void Add(string key)
        {
            items.Add(new KeyValuePair<string, string>(key, null));
        }

        public void Add(string key, string value)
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
}
