/*
 * Contract: enumerate hotfix records, hash a set of records, and hold a settable logger.
 */
using System.Collections.Generic;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.HotfixInventory
{
    public interface IHotfixInformationSource
    {
        IEnumerable<IHotfixRecord> GetHotfixes();
        string ComputeHash(IEnumerable<IHotfixRecord> hotfixes);
        ILog Logger { get; set; }
    }

}
