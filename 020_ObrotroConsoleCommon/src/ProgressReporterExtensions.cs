using System;
using System.ComponentModel;
using System.Threading;

namespace Obrotro.Console.Common {
    
    /// <summary>
    /// Provides a number of handy additions and extensions to <see cref="IProgressReporter"/>
    /// </summary>
    public static class ProgressReporterExtensions {
        
        private const int Fps = 30;
        /// <summary>
        /// About 33 ms between animation steps.
        /// </summary>
        private const int Delay = 1000 / Fps;
        /// <summary>
        /// The animation stops at 95% of the distance so the bar does not look finished before the
        /// action returns.
        /// </summary>
        private const double MaxFakeProgress = 0.95;

        /// <summary>
        /// Increases progress (from <see cref="IProgressReporter.ProgressValue"/>) by <paramref name="howMuch"/>.
        /// Progress is still be limited to 0 &lt;= progress &lt;= <see cref="IProgressReporter.ProgressMaximum"/>
        /// </summary>
        public static void AddProgress(this IProgressReporter progressReporter, double howMuch) {
            progressReporter.UpdateProgress(progress => progress + howMuch);
        }

        /// <summary>
        /// Sets progress to <paramref name="newProgress"/>.
        /// Progress is still be limited to 0 &lt;= progress &lt;= <see cref="IProgressReporter.ProgressMaximum"/>
        /// </summary>
        public static void SetProgress(this IProgressReporter progressReporter, double newProgress) {
            progressReporter.UpdateProgress(progress => newProgress);
        }

        /// <summary>
        /// Steps progress toward <paramref name="target"/> by a factor that provides a nice slow down effect with increasing progress
        /// </summary>
        public static void StepToward(this IProgressReporter progress, double target) {
            target = Math.Min(progress.ProgressMaximum, target);
            // Halves the remaining distance on each call: from 0 toward 10 it goes 5, 7.5, 8.75.
            // It never moves backward and does not move while indeterminate.
            progress.UpdateProgress(oldProgress => progress.IsIndeterminate || target < oldProgress
                ? oldProgress
                : oldProgress + (target - oldProgress) / 2);
        }
        
        /// <summary>
        /// Updates progress as though <paramref name="progress"/> were at 100% and (if <paramref name="completionMessage"/> is not <c>null</c>)
        /// sets <see cref="IProgressReporter.DescriptionContents"/> to <paramref name="completionMessage"/>
        /// </summary>
        public static void Complete(this IProgressReporter progress, [Localizable(true)] string completionMessage = null) {
            // A maximum of 0 would clamp every value to 0. Raising it to 1 lets completion show as
            // full.
            if (progress.ProgressMaximum == 0) {
                progress.ProgressMaximum = 1;
            }
            
            progress.SetProgress(progress.ProgressMaximum);
            progress.IsIndeterminate = false;

            if (completionMessage != null)
            {
                progress.DescriptionContents = completionMessage;
            }
        }

        /// <summary>
        /// Performs action while incrementing the progress reporter from its current position to its ending position
        /// over the course of some amount of time (defaults to about 10s)
        /// </summary>
        public static void PerformAction(this IProgressReporter progress, Action action) {
            progress.PerformAction(action, progress.ProgressMaximum, DefaultExpectedDuration);
        }

        /// <summary>
        /// Performs action while incrementing the progress reporter from its current position to its ending position
        /// over the course of <paramref name="expectedDuration">some amount of time</paramref>
        /// </summary>
        public static void PerformAction(this IProgressReporter progress, Action action, TimeSpan expectedDuration) {
            progress.PerformAction(action, progress.ProgressMaximum, expectedDuration);
        }

        /// <summary>
        /// Performs action while incrementing the progress reporter from its current position to <paramref name="target"/>
        /// over the course of some amount of time (defaults to about 10s)
        /// </summary>
        public static void PerformAction(this IProgressReporter progress, Action action, double target) {
            progress.PerformAction(action, target, DefaultExpectedDuration);
        }

        /// <summary>
        /// Performs action while incrementing the progress reporter from its current position to <paramref name="target"/>
        /// over the course of <paramref name="expectedDuration">some amount of time</paramref>
        /// </summary>
        public static void PerformAction(this IProgressReporter progress, Action action, double target,
                                         TimeSpan expectedDuration) {

            using (var mre = new ManualResetEvent(false)) {
                // Runs on a thread-pool thread through BeginInvoke, in parallel with the action.
                var thread = new Action(() => {
                                            double oldProgress = progress.ProgressValue;
                                            // The distance is fixed from the starting value. If
                                            // target is below it, the bar moves backward.
                                            double diff = target - oldProgress;
                                            DateTime progressStart = DateTime.UtcNow;

                                            do {
                                                double fakeProgress =
                                                    ProgressFunc((DateTime.UtcNow - progressStart).TotalSeconds,
                                                                 expectedDuration.TotalSeconds);

                                                // Past 95%, the bar stays at 95% of the distance and
                                                // the animation ends. The jump to target happens
                                                // only after the action.
                                                if (fakeProgress > MaxFakeProgress) {
                                                    progress.SetProgress(oldProgress + MaxFakeProgress * diff);
                                                    return;
                                                }
                                                progress.SetProgress(oldProgress + fakeProgress * diff);

                                            } while (!mre.WaitOne(Delay));
                                        });
                // Signalling the event ends the loop. Otherwise each WaitOne waits Delay between
                // steps.
                var handle = thread.BeginInvoke(null, null);

                try {
                    action();
                } finally {
                    // Signal, then wait for the animator, so its last SetProgress cannot arrive
                    // after the final SetProgress(target). This also runs when the action throws.
                    mre.Set();
                    handle.AsyncWaitHandle.WaitOne();
                    progress.SetProgress(target);
                }
            }
        }

        private static double ProgressFunc(double elapsedTimeInSeconds, double expectedDurationInSeconds) {
            // Equals 1 - 20^(-t/T). At t = T it gives exactly 0.95, the MaxFakeProgress cut-off.
            // With the default 10 s, it reaches about 0.78 after 5 s.
            double progress = elapsedTimeInSeconds*Math.Log(20, 2)/expectedDurationInSeconds;
            return 1 - Math.Pow(2, -progress);
        }

        private static readonly TimeSpan DefaultExpectedDuration = new TimeSpan(0, 0, 10);
    }
}
