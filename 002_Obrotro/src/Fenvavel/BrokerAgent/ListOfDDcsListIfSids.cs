using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The saved, auto-updated list of controllers: groups of DDCs with their SIDs, and the list or OU that was
    /// configured when it was saved.
    /// </summary>
    public class ListOfDDcsListIfSids
    {
        public List<List<string>> GroupsOfDDCs { get; set; }

        public List<string> ListOfDDCs { get; set; }

        public List<string> ListOfSids { get; set; }

        public string NonAutoListOfDDCsOrOu { get; set; }

        public FarmDiscoveryMethod NonAutoListOfDDCsMethod { get; set; }

        /// <summary>
        /// Makes the lists agree: a list saved without groups (the older form) becomes one group, and ListOfDDCs
        /// holds every DDC of the groups.
        /// </summary>
        public void UpdateLists()
        {
            if ((GroupsOfDDCs == null || GroupsOfDDCs.Count == 0) && ListOfDDCs != null && ListOfDDCs.Count > 0)
            {
                GroupsOfDDCs = new List<List<string>> { new List<string>(ListOfDDCs) };
            }
            GroupsOfDDCs = GroupsOfDDCs ?? new List<List<string>>();
            ListOfDDCs = GroupsOfDDCs.SelectMany(g => g).ToList();
            ListOfSids = ListOfSids ?? new List<string>();
        }
    }
}
