/*
 * Holds a list of trend items for one load index type, keyed by that type as an int.
 */
using System.Collections.Generic;
using System.Data.Services.Common;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("LoadIndexType")]
    public class LoadIndexTrend
    {
        /// <summary>
        /// Stored as the LoadIndexType enum and exposed as an int. The setter casts without
        /// checking, and a new trend starts at EffectiveLoadIndex.
        /// </summary>
        private LoadIndexType loadIndexType;

        public LoadIndexTrend()
        {
            this.loadIndexType = Obrotro.Monitor.Repository.VShared.LoadIndexType.EffectiveLoadIndex;
        }

        public int LoadIndexType
        {
            get
            {
                return (int)this.loadIndexType;
            }
            set
            {
                this.loadIndexType = (Obrotro.Monitor.Repository.VShared.LoadIndexType)value;
            }
        }
    
        public IList<TrendItem> Trend
        {
            get;
            set;
        }
    }
}
