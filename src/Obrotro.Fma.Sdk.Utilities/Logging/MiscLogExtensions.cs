using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Fma.Sdk.Utilities.Logging
{
    /// <summary>Logs derived from a log: each tags its messages, or chooses where they go.</summary>
    public static class MiscLogExtensions
    {
        /// <summary>Tags each message with the FMA transaction id of the call being served, when there is one.</summary>
        public static IFmaLog WithTransactionId(this IFmaLog log)
        {
            return new TaggedLog(log, () =>
            {
                Guid? id = FmaTransactionDispatchMessageInspector.CurrentTransactionId;
                return id.HasValue ? "[Tx " + id.Value + "] " : string.Empty;
            });
        }

        public static IFmaLog WithProperties(this IFmaLog log, IDictionary<string, object> properties)
        {
            string tag = "[" + string.Join("; ", properties.Select(p => p.Key + "=" + p.Value)) + "] ";
            return new TaggedLog(log, () => tag);
        }

        public static IFmaLog WithVirtualSiteId(this IFmaLog log, Guid virtualSiteId)
        {
            string tag = "[Site " + virtualSiteId + "] ";
            return new TaggedLog(log, () => tag);
        }

        /// <summary>The log tagged with the virtual site that the given function names at each line, if any.</summary>
        public static IFmaLog WithVirtualSiteId(this IFmaLog log, Func<Guid?> virtualSiteId)
        {
            return new TaggedLog(log, () => virtualSiteId() is Guid id ? "[Site " + id + "] " : string.Empty);
        }

        /// <summary>The log for messages meant only for a cloud deployment: on premises they go nowhere.</summary>
        public static IFmaLog CloudOnly(this IFmaLog log)
        {
            return FmaEnv.IsOnPrem ? FmaNullLog.Instance : log;
        }

        /// <summary>
        /// The log whose messages are also meant for Splunk. No Splunk forwarder is part of this product's
        /// build, so the messages stay in the log's own trace.
        /// </summary>
        public static IFmaLog ToSplunk(this IFmaLog log, bool toSubSplunks = true)
        {
            return log;
        }
    }
}
