/*
 * Updates controller machine records from payloads keyed by SID and processes each controller's
 * hotfix inventory through HotfixEventHelper. Both methods work on the single context given to the
 * constructor and leave saving to the caller. Payloads whose hotfix retrieval fails are collected
 * and handed to the scheduler for a later retry, together with the attempt number the caller
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Pipeline.Payloads;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class ControllerUploadHelper
    {
        /// <summary>
        /// All entities are added to or changed in this context and stay pending until the caller
        /// saves it.
        /// </summary>
        private readonly DatabaseContext _context;

        public ControllerUploadHelper(DatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns 0 for a null sequence; otherwise returns new machines plus modified machines, so
        /// every payload counts once.
        /// </summary>
        public int ProcessControllerMachineInfo(IEnumerable<ControllerMachineInfoPayload> machineInfos)
        {
            if (machineInfos == null)
            {
                return 0;
            }

            int newMachinesAddedCount = 0;
            int modifiedMachinesCount = 0;

            foreach (ControllerMachineInfoPayload machineInfo in machineInfos)
            {
                string sid = machineInfo.Sid;

                Machine machine = EventUploadHelper.FindMachine(_context, sid);

                bool machineAlreadyExists = true;

                // If machine doesn't already exist, then create it and insert it
                if (null == machine)
                {
                    machineAlreadyExists = false;

                    // A new machine takes its Id from the payload's Uuid and is marked with the
                    // Controller role. Existing machines keep their Id and role; only names and OS
                    // type are refreshed.
                    machine = new Machine
                    {
                        Sid = machineInfo.Sid,
                        DnsName = machineInfo.DnsName,
                        Name = machineInfo.Name,
                        OSType = machineInfo.OSType,
                        MachineRole = (int)MachineRole.Controller,
                        Id = machineInfo.Uuid
                    };
                }
                else
                {
                    machine.DnsName = machineInfo.DnsName;
                    machine.Name = machineInfo.Name;
                    machine.OSType = machineInfo.OSType;
                }

                // ModifiedDate is set for both new and existing machines; CreatedDate is not set
                // here.
                machine.ModifiedDate = DateTime.UtcNow;
                if (machineAlreadyExists)
                {
                    modifiedMachinesCount++;
                }
                else
                {
                    // Only new machines are added; an existing machine was returned by
                    // FindMachine, so its changes are recorded without Add.
                    _context.Machines.Add(machine);
                    newMachinesAddedCount++;
                }
            }
            
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Machines added to the Monitor Database", newMachinesAddedCount);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Machines modified in the Monitor Database", modifiedMachinesCount);
            return modifiedMachinesCount + newMachinesAddedCount;
        }

        /// <summary>
        /// Returns only the number of payloads whose hotfixes were processed successfully. Example:
        /// 5 payloads with 2 failures return 3 and schedule one retry holding those 2 payloads.
        /// retryAttempt is passed into the retry data unchanged.
        /// </summary>
        internal int ProcessControllerHotfixInfo(IEnumerable<ControllerHotfixInfoPayload> hotfixInfos, int retryAttempt = 0)
        {
            int totalMachines = 0;
            int failedMachines = 0;
            List<ControllerHotfixInfoPayload> failedMachineHashKeyList = new List<ControllerHotfixInfoPayload>();
            foreach (ControllerHotfixInfoPayload hotfixInfo in hotfixInfos)
            {
                bool hotfixCollectionStatus = true;

                HotfixEventHelper.ProcessHotfix(out hotfixCollectionStatus, _context, hotfixInfo.EventTime, hotfixInfo.MachineSid, hotfixInfo.HashKey, MachineRole.Controller, hotfixInfo.Hotfixes);
                if (!hotfixCollectionStatus)
                {
                    failedMachineHashKeyList.Add(hotfixInfo);
                    failedMachines++;
                }
                else
                {
                    totalMachines++;
                }
            }

            if (failedMachineHashKeyList.Count > 0)
            {
                HotfixRetryData<ControllerHotfixInfoPayload> hotfixRetryData = new HotfixRetryData<ControllerHotfixInfoPayload>() { HashkeyList = failedMachineHashKeyList, RetryAttempt = retryAttempt };
                // Without virtual sites the shared retry worker is scheduled; otherwise a new
                // worker is bound to this context's virtual site, so the retry runs against the
                // same site.
                if(!VirtualSiteManager.Initialized)
                {
                    MonitorScheduler.Instance.Schedule(DataRetrievalRetryWorker.Instance.RetryControllerHotfixRetrieval, hotfixRetryData, DataRetrievalRetryWorker.DefaultRetrySpan);
                }
                else
                {
                    MonitorScheduler.Instance.Schedule(new DataRetrievalRetryWorker(_context.VirtualSiteContext).RetryControllerHotfixRetrieval, hotfixRetryData, DataRetrievalRetryWorker.DefaultRetrySpan);
                }                
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Failed to retrieve hotfixes from {0} Machines and they have been rescheduled to try again later.", failedMachines);
            }
            
            return totalMachines;
        }
    }
}
