/*
 * Lets each thread reuse one StringBuilder. Acquire takes it out of the thread's slot, and
 * ReleaseToString returns the text and puts the builder back.
 */
using System;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>Hands out one reused StringBuilder per thread.</summary>
    public static class ThreadStaticStringBuilder
    {
        [ThreadStatic]
        private static StringBuilder cached;

        public static StringBuilder Acquire()
        {
            return Acquire(null, 16);
        }

        public static StringBuilder Acquire(string prefix, int capacity = 16)
        {
            StringBuilder builder = cached;
            // Emptying the slot means a nested Acquire before the release gets a new builder, not
            // the one in use.
            cached = null;
            if (builder == null)
            {
                // capacity applies only to a new builder; a reused one keeps whatever capacity it
                // grew to.
                builder = new StringBuilder(capacity);
            }
            else
            {
                builder.Clear();
            }

            return prefix == null ? builder : builder.Append(prefix);
        }

        public static string ReleaseToString(this StringBuilder builder)
        {
            string text = builder.ToString();
            // The builder must not be used after this, since the next Acquire on this thread
            // clears it.
            cached = builder;
            return text;
        }
    }
}
