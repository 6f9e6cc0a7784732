/*
 * Holds one load index reading at a date, keyed by Date, with a nullable effective index and a
 * key-value breakdown.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using System.Collections.ObjectModel;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Date")]
    public class LoadIndexTrendItem
    {
        public LoadIndexTrendItem()
        {
            // Starting at null rather than 0 lets a missing reading be told apart from a zero
            // index. Breakdown is not created here and stays null.
            this.EffectiveLoadIndex = null;
        }

        public Collection<KeyValuePair> Breakdown
        {
            get;
            set;
        }
      
        public int? EffectiveLoadIndex
        {
            get;
            set;
        }

        public DateTime Date
        {
            get;
            set;
        }
    }
}
