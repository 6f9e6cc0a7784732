/*
 * Backs the WinRM dialog with one command that opens the link text from the page resources through
 * the shell, so the system's default handler for that target opens it.
 */
using System;
using System.Diagnostics;
using Obrotro.Console.CommonControls;
using Obrotro.Console.CommonControls.Commands;
using Obrotro.MetaInstaller.UI.Resources;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    public class WinRMViewModel : ViewModelBase
    {
        public SimpleCommand LinkCommand { get; private set; }

        public WinRMViewModel() : base(InstallationEnvironment.Container)
        {
            LinkCommand = new SimpleCommand(Link);
        }

        private void Link()
        {
            var webProcess = new Process();
            webProcess.StartInfo.UseShellExecute = true;
            webProcess.StartInfo.RedirectStandardOutput = false;
            webProcess.StartInfo.FileName = PageStrings.WinRMDialog_Link;
            webProcess.StartInfo.Verb = "open";
            // A failure to launch is written to the log, both message and stack trace, and is not
            // rethrown.
            try
            {
                webProcess.Start();
            }
            catch (Exception ex)
            {
                Log.TraceErr(ex.ToString());
                Log.TraceErr(ex.StackTrace);
            }
        }
    }
}
