/*
 * Resolves machine SIDs to machine Guids from a dictionary loaded from the Machines table of a
 * database context built for VirtualSiteContext, and reads a machine's current session count
 * straight from that table. VirtualSiteContext must be set before the first lookup, since Init and
 * GetCurrentSessionCount both create contexts from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Logic;


namespace Obrotro.Monitor.Repository
{
    public class DBHelper 
    {
        private bool isInitialized = false;
        /// <summary>
        /// The map is static and shared by every instance while isInitialized is per instance, so
        /// each new DBHelper reloads and replaces the map on its first lookup.
        /// </summary>
        private static Dictionary<string, Guid> machineIdMap;
        private void Init()
        {
            //we dont lock during intialization ,
            //the worst case is that we initialize twice, because much time waste is needed for lock
            if (!isInitialized)
            {
                using (var realDBContext = DatabaseContext.DatabaseContextCreator(VirtualSiteContext))
                {
                    // ToDictionary throws ArgumentException if two machines share a Sid.
                    machineIdMap = realDBContext.Machines.Select(m => new { SId = m.Sid, Id = m.Id }).ToDictionary(a => a.SId, a => a.Id);

                    // An empty Machines table leaves isInitialized false, so the next GetMachineId
                    // queries again.
                    if (machineIdMap != null && machineIdMap.Count > 0)
                    {
                        isInitialized = true;
                    }
                }
            }
        }

        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }

        public void AddMachine(string sid, Guid id)
        {
            if (!machineIdMap.ContainsKey(sid))
            {
                machineIdMap.Add(sid, id);
            }
        }

        public Guid GetMachineId(string machineSid)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A SID missing from the map throws KeyNotFoundException.
            return machineIdMap[machineSid];
        }

        public int GetCurrentSessionCount(Guid machineId)
        {
            return DatabaseContext.DatabaseContextCreator(VirtualSiteContext).Machines.Find(machineId).CurrentSessionCount;
        }
    }
}
