using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// Produces an order-independent fingerprint of a set of hotfix records.
    /// </summary>
    static class HashSupport
    {
         public static string ComputeHash(IEnumerable<IHotfixRecord> hotfixRecords)
         {
            if (hotfixRecords == null) throw new ArgumentNullException(nameof(hotfixRecords));

            // An empty set hashes to null rather than to the hash of an empty string, so "no
            // hotfixes" is distinguishable.
            if(!hotfixRecords.Any())
            {
                return null;
            }

            List<IHotfixRecord> recordList = hotfixRecords.ToList();
            
            // guarantee sanity in the presence of unordered lists - this will create the distinguished string
            // for the order-disambiguated list of hotfixes
            recordList.Sort((recordA, recordB) => string.Compare(recordA.HotfixName, recordB.HotfixName, StringComparison.InvariantCulture));
            // Only HotfixName is hashed, so changes to a record's other fields do not change the
            // fingerprint. Names are joined without a separator, so {"ab","c"} and {"a","bc"}
            // produce the same string.
            string concatenated = string.Join(string.Empty, recordList.Select(x=>x.HotfixName));

            // encodes to UTF8 and creates a SHA256.  Because we need to hash the hotfixes as one, we concatenate.
            // Do this in a try/catch, sicne the byte conversion can fail and we have to work around that.
            try
            {
                var bytes = Encoding.UTF8.GetBytes(concatenated);
                using (SHA256 sha = SHA256.Create())
                {
                    // For example, 32 hash bytes become 64 uppercase hex characters once the
                    // dashes are removed.
                    return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
                }
            }
            catch (Exception)
            {
                // Any failure yields null, which callers cannot tell apart from the empty-set
                // result.
                return null;
            }
         }
    }
}
