using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Console.Common {

    /// <summary>
    /// This class allows the progress of multiple operations to be combined into one unified progress bar.
    /// </summary>
    public class ProgressCombiner {

        /// <summary>
        /// Initializes a new <see cref="ProgressCombiner"/> instance. The progress of the combiner should be reported using
        /// <see cref="IProgressReporter.SetProgress(double)"/> on <paramref name="parent"/>
        /// </summary>
        /// <param name="parent">The combiner that acts as the parent for this 'child' combiner</param>
        public ProgressCombiner(IProgressReporter parent) {
            if (parent == null) {
                throw new ArgumentNullException("parent");
            }

            _parent = parent;
        }

        /// <summary>
        /// Initailizes progress reporters for each item of <paramref name="objects"/>. Weights for the initialized progress reporters
        /// are calculated using the <paramref name="objectToWeight"/> function.
        /// </summary>
        public IList<ProgressReporterObjectPair<T>> CreateMultipleProgressInputs<T>(IEnumerable<T> objects, Func<T, double> objectToWeight) {

            if (objects == null) {
                throw new ArgumentNullException("objects");
            }

            if (objectToWeight == null) {
                throw new ArgumentNullException("objectToWeight");
            }

            // ToList creates every input immediately. Each creation recomputes the parent once.
            return objects.Select(x => new ProgressReporterObjectPair<T>(CreateProgressInput(objectToWeight(x)), x)).ToList();
        }

        public IList<ProgressReporterObjectPair<T>> CreateMultipleProgressInputs<T>(IEnumerable<T> objects, double weight) {
            return CreateMultipleProgressInputs(objects, (x) => weight);
        }

        public IProgressReporter[] CreateMultipleProgressInputs(int numberOfInputs, double weights) {
            // A negative count throws when the array is allocated.
            var reporters = new IProgressReporter[numberOfInputs];
            for (int i = 0; i < reporters.Count(); i++) {
                reporters[i] = CreateProgressInput(weights);
            }
            return reporters;
        }

        /// <summary>
        /// Returns a progress reporter whose progress updates are combined with the other reporters' progress using the
        /// given weighting.
        /// </summary>
        public IProgressReporter CreateProgressInput(double progressWeight) {
            // A new input starts at value 0 with a maximum of 1, so adding one lowers the combined
            // fraction until it reports progress.
            lock (_lockObject) {
                var child = new ProgressInput(this, progressWeight);
                _progressSources.Add(child);
                ProgressUpdated();
                return child;
            }
        }

        /// <summary>
        /// The child combiner reports through a single input of this weight. For example, a child
        /// with weight 2 that is half done contributes 1.
        /// </summary>
        public ProgressCombiner CreateChildCombiner(double progressWeight) {
            var progressInput = CreateProgressInput(progressWeight);
            return new ProgressCombiner(progressInput);
        }

        /// <summary>
        /// Called when a child item's progress is updated or a child's progress weight changes. Updates parent's
        /// progress to reflect all of the children.
        /// </summary>
        private void ProgressUpdated() {
            // The parent's maximum is the sum of the weights, and its value is the weighted sum of
            // the fractions. With weights 1 and 3, at 5/10 and 1/4, the value is 0.5 + 0.75 = 1.25
            // of 4, about 31%.
            double totalWeight = 0;
            double progressFraction = 0;
            bool isIndeterminate = false;

            foreach (ProgressInput source in _progressSources) {
                totalWeight += source.Weight;
                // An input whose maximum is 0 contributes no progress, but its weight still counts
                // toward the total.
                if (source.ProgressMaximum != 0) {
                    // Min caps the value in case the maximum was lowered after the value was set.
                    progressFraction += Math.Min(source.ProgressValue, source.ProgressMaximum) / source.ProgressMaximum * source.Weight;
                }
                // One indeterminate input makes the parent indeterminate.
                isIndeterminate |= source.IsIndeterminate;
            }

            // With no inputs, or only zero weights, the parent shows 0 of 1 instead of a zero
            // maximum.
            if (totalWeight == 0) {
                progressFraction = 0;
                totalWeight = 1;
            }

            _parent.IsIndeterminate = isIndeterminate;
            _parent.ProgressMaximum = totalWeight;
            // SetProgress clamps against the parent's maximum, so the maximum must be assigned
            // before it.
            _parent.SetProgress(progressFraction);
        }

        /// <summary>
        /// Every input reads and writes the parent's single title.
        /// </summary>
        private string Title {
            get { return _parent.Title; }
            set { _parent.Title = value; }
        }

        private string DescriptionContents {
            get { return _parent.DescriptionContents; }
            set { _parent.DescriptionContents = value; }
        }

        /// <summary>
        /// An individual progress object with its own weight. Returned by <see cref="CreateProgressInput"/>.
        /// </summary>
        private class ProgressInput : IProgressReporter {

            public ProgressInput(ProgressCombiner parent, double weight) {

                if (parent == null) {
                    throw new ArgumentNullException("parent");
                }

                _parent = parent;
                // These run before CreateProgressInput adds the input to the list, so the
                // recompute triggered here does not count it. CreateProgressInput recomputes again
                // after adding it.
                IsIndeterminate = false;
                ProgressMaximum = 1;
                Weight = weight;
            }

            /// <see cref="IProgressReporter.Title"/>
            public string Title {
                get { return _parent.Title; }
                set { _parent.Title = value; }
            }

            /// <see cref="IProgressReporter.DescriptionContents"/>
            public string DescriptionContents {
                get { return _parent.DescriptionContents; }
                set { _parent.DescriptionContents = value; }
            }

            /// <see cref="IProgressReporter.IsIndeterminate"/>
            public bool IsIndeterminate {
                get { return _isIndeterminate; }
                set {
                    // Unchanged values skip the parent recompute.
                    if (_isIndeterminate == value) {
                        return;
                    }

                    _isIndeterminate = value;
                    lock (_parent._lockObject) {
                        _parent.ProgressUpdated();
                    }
                }
            }

            /// <see cref="IProgressReporter.ProgressMaximum"/>
            public double ProgressMaximum {
                get { return _progressMaximum; }
                set {
                    if (_progressMaximum == value) {
                        return;
                    }

                    _progressMaximum = value;
                    lock (_parent._lockObject) {
                        _parent.ProgressUpdated();
                    }
                }
            }

            /// <see cref="IProgressReporter.ProgressValue"/>
            public double ProgressValue { get; private set; }

            /// <see cref="IProgressReporter.UpdateProgress"/>
            public void UpdateProgress(Func<double, double> progressUpdater) {
                // The lock is shared by all inputs of one combiner, so updates from sibling inputs
                // recompute the parent one at a time.
                lock (_parent._lockObject) {
                    double progress = progressUpdater(ProgressValue);
                    ProgressValue = Math.Min(Math.Max(0, progress), ProgressMaximum);
                    _parent.ProgressUpdated();
                }
            }

            public double Weight { get; private set; }

            #region Fields

            private readonly ProgressCombiner _parent;
            private bool _isIndeterminate;
            private double _progressMaximum;

            #endregion
        }

        #region Fields

        private readonly IProgressReporter _parent;
        private readonly IList<ProgressInput> _progressSources = new List<ProgressInput>();
        private readonly object _lockObject = new object();

        #endregion
    }
}
