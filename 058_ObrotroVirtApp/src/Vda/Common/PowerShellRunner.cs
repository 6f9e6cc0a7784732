/*
 * Holds the RunScript that derived helpers call to run PowerShell commands.
 */
namespace Obrotro.VirtApp.Vda.Common
{
    public class PowerShellRunner
    {
        protected RunScript RunScript { get; set; }
        public PowerShellRunner(RunScript runScript)
        {
            this.RunScript = runScript;
        }
    }
}
