namespace Obrotro.Console.Common
{
    /// <summary>A progress input of a ProgressCombiner and the object it reports for.</summary>
    public class ProgressReporterObjectPair<T>
    {
        public ProgressReporterObjectPair(IProgressReporter progressReporter, T item)
        {
            ProgressReporter = progressReporter;
            Item = item;
        }

        public IProgressReporter ProgressReporter { get; private set; }

        public T Item { get; private set; }
    }
}
