// Stand-in for System.Diagnostics.PerformanceCounter (System.dll), a Windows performance counter that a program writes.
// On Windows a writable counter of a category that no installer registered fails when it is created; Mono's creates
// it and fails on the first write instead. This one fails where Windows does (the category must exist, as
// PerformanceCounterCategory reports it) and otherwise keeps its value in the process. Compiled into the projects that
// write counters (024's Obrotro.Fma.Sdk.Dal), in place of System.dll's.
namespace System.Diagnostics
{
    public sealed class PerformanceCounter : IDisposable
    {
        private long rawValue;

        public PerformanceCounter(string categoryName, string counterName, bool readOnly)
        {
            if (!PerformanceCounterCategory.Exists(categoryName))
            {
                throw new InvalidOperationException($"Category {categoryName} does not exist.");
            }

            this.CategoryName = categoryName;
            this.CounterName = counterName;
        }

        public string CategoryName { get; }

        public string CounterName { get; }

        public long RawValue
        {
            get => Threading.Interlocked.Read(ref this.rawValue);
            set => Threading.Interlocked.Exchange(ref this.rawValue, value);
        }

        public long Increment() => Threading.Interlocked.Increment(ref this.rawValue);

        public void Dispose()
        {
        }
    }
}
