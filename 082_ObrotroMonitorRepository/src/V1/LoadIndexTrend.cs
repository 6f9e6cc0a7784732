namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using Obrotro.Monitor.Repository.VShared;

    /// <summary>
    /// Load index trend data
    /// </summary>
    [DataServiceKey("LoadIndexType")]
    public class LoadIndexTrend
    {
        /// <summary>
        /// LoadIndexType
        /// </summary>
        private LoadIndexType loadIndexType;
 
        /// <summary>
        /// Initializes a new instance of the <see cref="LoadIndexTrend"/> class.
        /// </summary>
        public LoadIndexTrend()
        {
            // Defaults to EffectiveLoadIndex. The int setter casts without validation.
            this.loadIndexType = VShared.LoadIndexType.EffectiveLoadIndex;
        }

        /// <summary>
        /// Gets or sets the Load Index Type
        /// </summary>
        /// <value>Type.</value>
        public int LoadIndexType
        {
            get { return (int)this.loadIndexType; }
            set { this.loadIndexType = (VShared.LoadIndexType)value; }
        }

        /// <summary>
        /// Trend data
        /// </summary>
        public IList<TrendItem> Trend { get; set; }
    }
}
