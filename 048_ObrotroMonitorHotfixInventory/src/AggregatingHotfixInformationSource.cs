using System;
using System.Collections.Generic;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Diagnostics.Exceptions;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// This class aggregates the hotfixes retrieved from multiple <see cref="IHotfixInformationSource"/> sources and
    /// calls on them to retrieve their hotfix information in order.
    /// </summary>
    public class AggregatingHotfixInformationSource : SharedRegistryHotfixSourceBase
    {
        /// <summary>
        /// Copied from the constructor's array so later changes to that array don't change which
        /// sources are queried, or in what order.
        /// </summary>
        private readonly List<IHotfixInformationSource> _hotfixInformationSources;
        
        public AggregatingHotfixInformationSource(ILog logger, params IHotfixInformationSource[] hotfixInformationSources) : base(logger)
        {
           
            // A null array and an empty array are both rejected up front, so GetHotfixes always
            // has at least one source to query.
            if (hotfixInformationSources == null) throw new ArgumentNullException(nameof(hotfixInformationSources));
            if(hotfixInformationSources.Length==0) throw new ArgumentException("hotfixInformationSources has no entries");
            
            // Null entries in the array are not checked here; they are only caught when
            // GetHotfixes reaches them.
            _hotfixInformationSources = new List<IHotfixInformationSource>(hotfixInformationSources);
        }
        
        /// <summary>
        /// Retrieves all hotfixes from all associated hotfix information sources provided 
        /// to this class at construction time.
        /// </summary>
        /// <returns>All hotfix records for each hotfix installed on the machine</returns>
        public override IEnumerable<IHotfixRecord> GetHotfixes()
        {
            TraceMsg("AppendingRegistryHotfixSoruce() retreiving hotfixes at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());
            List<IHotfixRecord> hotfixes = new List<IHotfixRecord>();

            foreach (IHotfixInformationSource currentInformationSource in _hotfixInformationSources)
            {
                // A null entry fails the whole call rather than being skipped, so callers never
                // get a partial list that looks complete.
                if (currentInformationSource == null)
                {
                    throw new InvalidOperationException("null hotfix information source");
                }

                TraceMsg("    - Getting hotfixes from '{0}'", currentInformationSource.GetType().FullName);
                // Each source's result is materialised once, so it is enumerated a single time for
                // both the count and the append.
                List<IHotfixRecord> currentSourceHotfixes = new List<IHotfixRecord>(currentInformationSource.GetHotfixes());
                TraceMsg("      Retreived {0} records", currentSourceHotfixes.Count);
                // Records are appended in source order with no de-duplication, so a hotfix
                // reported by two sources appears twice.
                hotfixes.AddRange(currentSourceHotfixes);
            }
            
            TraceMsg("    - Done accumulating hotfix records.  {0} total found", hotfixes.Count);
            return hotfixes;
        }

    }
}
