/*
 * The synchronous command set of the Director VDA plug-in. Most commands take a payload object and
 * return a reply object. The metric, disk and GPU queries take nothing and return their data
 * directly. Adding a member here obliges every implementer to add it too.
 */
namespace Obrotro.Dmc.Vda.Command.Interface
{
    using System.Collections.ObjectModel;
    using Obrotro.Dmc.Vda.Common;

    /// <summary>The synchronous commands of the Director VDA plug-in, one method a command.</summary>
    public interface IDirectorPluginSyncInterface
    {
        GetWindowsSessionIdReply GetWindowsSessionId(GetWindowsSessionIdPayload payload);

        GetIcaLatencyReply GetIcaLatency(GetIcaLatencyPayload payload);

        DiskOperationSpec GetDiskOperationSpec();

        Collection<RunningApplication> EnumerateTasks(EnumerateTasksPayload payload);

        EndApplicationReply EndApplication(EndApplicationPayload payload);

        GetApplicationIconReply GetApplicationIcon(GetApplicationIconPayload payload);

        /// <summary>
        /// Takes the same EnumerateTasksPayload as EnumerateTasks, but returns processes instead of
        /// application windows.
        /// </summary>
        Collection<RunningProcess> EnumerateProcesses(EnumerateTasksPayload payload);

        EndProcessReply EndProcess(EndProcessPayload payload);

        GetRAConnectionStringReply GetRAConnectionString(GetRAConnectionStringPayload payload);

        MachineMetrics GetMachineMetricValues();

        HdxProtocolReply GetHdxProtocol(HdxProtocolPayload payload);

        DiskMetrics GetDiskMetrics();

        bool IsGpuAvailable();

        GpuInfo GetGpuInfo();

        GpuMetrics GetGpuMetrics();

        GPODataReply GetGPOData(GPODataPayload payload);

        ProfileLoadReply GetProfileLoadData(ProfileLoadPayload payload);

        StartupMetricsReply GetStartupMetricsData(StartupMetricsPayload payload);
    }
}
