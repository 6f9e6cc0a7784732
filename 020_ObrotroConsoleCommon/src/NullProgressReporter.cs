/*
 * Keeps progress values without displaying them, so code that needs an IProgressReporter can run
 * with no visible progress; only ProgressValue is clamped and locked.
 */
using System;

namespace Obrotro.Console.Common {

    /// <summary>
    /// A progress reporter that does nothing.
    /// </summary>
    public class NullProgressReporter : IProgressReporter {

        /// <see cref="IProgressReporter.Title"/>
        public string Title { get; set; }

        /// <see cref="IProgressReporter.DescriptionContents"/>
        public string DescriptionContents { get; set; }

        /// <see cref="IProgressReporter.IsIndeterminate"/>
        public bool IsIndeterminate { get; set; }

        /// <see cref="IProgressReporter.ProgressMaximum"/>
        public double ProgressMaximum { get; set; }

        /// <see cref="IProgressReporter.ProgressValue"/>
        public double ProgressValue { get; private set; }

        /// <see cref="IProgressReporter.UpdateProgress"/>
        public void UpdateProgress(Func<double, double> progressUpdater) {
            // The lock makes reading, updating and storing ProgressValue one step, so concurrent
            // updaters cannot lose each other's changes.
            lock (_lockObject) {
                double progress = progressUpdater(ProgressValue);
                // Clamps to the range 0 to ProgressMaximum: with a maximum of 10, a result of 12
                // stores 10 and -3 stores 0. A negative maximum always wins.
                ProgressValue = Math.Min(Math.Max(0, progress), ProgressMaximum);
            }
        }

        #region Fields

        private readonly object _lockObject = new object();

        #endregion
    }
}
