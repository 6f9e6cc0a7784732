/*
 * A data-service entity pairing two integers, keyed on Key, with Value starting at zero.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.VShared
{
    [DataServiceKey("Key")]
    public class KeyValuePair
    {

        public KeyValuePair()
        {
            Value = 0;
        }

        public int Value { get; set; }
        public int Key { get; set; }
    }
}
