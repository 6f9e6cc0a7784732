using Obrotro.Monitor.Model.Pnaa;
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.Notifications.Interfaces
{
    /// <summary>
    /// A class containing additional information passed by InstantiatedRuleChangeHandler
    /// </summary>
    public class InstantiatedRuleChangeEventArgs : EventArgs
    {
        // A list of IDs for rules that changed in some way
        private readonly IEnumerable<long> _changedRules;
        // The type of change that occurred
        private readonly InstantiatedRuleChangeType _changeType;

        /// <summary>
        /// Constructs an InstantiatedRuleChangeEventArgs
        /// </summary>
        /// <param name="changeType">The type of change that occurred</param>
        /// <param name="changedRules">A list of IDs for rules that changed in some way</param>
        public InstantiatedRuleChangeEventArgs(InstantiatedRuleChangeType changeType, IEnumerable<long> changedRules)
        {
            // The sequence is kept by reference, not copied, so later changes by the caller show
            // through ChangedRules.
            _changeType = changeType;
            // Null is accepted here, so handlers should not assume ChangedRules is non-null.
            _changedRules = changedRules;
        }

        /// <summary>
        /// The type of change that occurred
        /// </summary>
        public InstantiatedRuleChangeType ChangeType
        {
            // ChangeType is read-only and fixed at construction.
            get { return _changeType; }
        }

        /// <summary>
        /// A list of IDs for rules that changed in some way
        /// </summary>
        public IEnumerable<long> ChangedRules
        {
            // This may be enumerated more than once by several handlers, so a lazy sequence would
            // be re-evaluated each time.
            get { return _changedRules; }
        }
    }
}
