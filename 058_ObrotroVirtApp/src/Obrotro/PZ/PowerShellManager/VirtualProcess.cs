/*
 * Plain data holder linking one process's nullable id and name to its package, package version and
 * user SID.
 */
namespace Obrotro.PZ.PowerShellManager
{
    public class VirtualProcess
    {
        public int? ProcessId { get; set; }
        public string PackageName { get; set; }

        public string ProcessName { get; set; }
        public string UserSid { get; set; }
        public System.Guid PackageVersionId { get; set; }
        public System.Guid PackageId { get; set; }
    }
}
