namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Services.Common;
    using Obrotro.Monitor.Repository.VShared;

    /// <summary>
    /// Load Index Trend Item
    /// </summary>
    [DataServiceKey("Date")]
    public class LoadIndexTrendItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoadIndexTrendItem"/> class.
        /// </summary>
        public LoadIndexTrendItem()
        {
            // DateTime.MinValue marks an unset date, and Date is the data service key, so items
            // should have distinct dates.
            this.Date = DateTime.MinValue;
        }

        /// <summary>
        /// Gets or sets the breakdown.
        /// </summary>
        /// <value>
        /// The breakdown.
        /// </value>
        public Collection<KeyValuePair> Breakdown { get; set; }

        /// <summary>
        /// Gets or sets the effective load index.
        /// </summary>
        /// <value>
        /// The effective load index.
        /// </value>
        public int? EffectiveLoadIndex { get; set; }

        /// <summary>
        /// Date of LoadIndex
        /// </summary>
        /// <value>
        /// Incremental date.
        /// </value>
        public DateTime Date { get; set; }
    }
}
