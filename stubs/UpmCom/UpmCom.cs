// Stand-in for the COM interop of the UPM service (what tlbimp makes of its type library): the types that the
// UPM admin WMI provider (005/063) calls. UpmIdlClass is a connection to the service stand-in, UpmService.
using System.Runtime.InteropServices;

namespace UpmCom
{
    public enum UPM_PROFILE_TYPE
    {
        UPM_PROFILE,
        ROAMING_USER_PROFILE
    }

    public enum UPM_TASK_STATE
    {
        UPM_TASK_STATE_RUNNING,
        UPM_TASK_STATE_COMPLETE,
        UPM_TASK_STATE_ABORTED
    }

    public interface IUpmComIdl
    {
        void QueryTaskStatus(uint taskId, out UPM_TASK_STATE taskState, out uint status);

        void CancelTask(uint taskId, out uint status);

        void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out uint taskId, out uint status);

        void ResetProfileResult(uint taskId, out uint resetStatus, out string backupPath, out object foldersCopied,
            out object foldersNotCopied, out uint status);
    }

    /// <summary>A connection to the running UPM service. Once the service has restarted, every call on an
    /// older connection fails as a COM call to a crashed server does (RPC server unavailable).</summary>
    public class UpmIdlClass : IUpmComIdl
    {
        readonly int generation = UpmService.Generation;

        void Check()
        {
            if (generation != UpmService.Generation)
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
        }

        public void QueryTaskStatus(uint taskId, out UPM_TASK_STATE taskState, out uint status)
        {
            Check();
            UpmService.QueryTaskStatus(taskId, out taskState, out status);
        }

        public void CancelTask(uint taskId, out uint status)
        {
            Check();
            UpmService.CancelTask(taskId, out status);
        }

        public void ResetProfile(UPM_PROFILE_TYPE profileType, string sid, string backupPath, out uint taskId, out uint status)
        {
            Check();
            UpmService.ResetProfile(profileType, sid, backupPath, out taskId, out status);
        }

        public void ResetProfileResult(uint taskId, out uint resetStatus, out string backupPath, out object foldersCopied,
            out object foldersNotCopied, out uint status)
        {
            Check();
            UpmService.ResetProfileResult(taskId, out resetStatus, out backupPath, out foldersCopied, out foldersNotCopied, out status);
        }
    }
}
