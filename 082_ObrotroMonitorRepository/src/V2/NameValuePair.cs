/*
 * Holds an int value under a string name, keyed by Name. Value starts at 0 and Name starts null.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Name")]
    public class NameValuePair
    {
        public NameValuePair()
        {
            this.Value = 0;
        }

        public int Value
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }
}
