/*
 * Parses command-line switches into a set of action flags and an optional account name, both held
 * in static fields. It then runs the selected jobs in a fixed order: remote assistance, then WinRM
 * configuration, then removal of an account's WinRM rights. Main returns 0 only when every
 * selected job reports success. A job that returns false does not stop the later ones, but an
 * exception skips them. Bad arguments print the usage text, wait for a key and give exit code 1.
 */
using System;
using System.Linq;
using System.Text;


namespace ConfigRemoteMgmt
{
    class Program
    {
        /// <summary>
        /// Bit values, so several switches combine; for example /configwinrmuser plus /all sets 2 |
        /// 4 | 8 = 14.
        /// </summary>
        [Flags]
        enum ConfigAction
        {
            ActionConfigureRA = 1,
            ActionConfigureWinRM = 2,
            ActionConfigureWinRMUser = 4,
            ActionConfigureWinRMUserForAllNamespaces = 8,
            ActionConfigureWinRMRemoveUserFromAllNamespaces = 16
        }

        /// <summary>
        /// Accumulated by ParseArgs and read by Main and IsUserNeedsTobeConfiguredForAllNamespaces;
        /// it starts at 0, meaning no action.
        /// </summary>
        private static ConfigAction actions;
        /// <summary>
        /// Stays null unless an argument follows /configwinrmuser or /removewinrmuser. If both
        /// switches carry names, the last one wins and every WinRM job uses it.
        /// </summary>
        private static string UserOrGroupName;

        /// <summary>
        /// Switches match without regard to case. prevArg holds the lowercased previous argument,
        /// so a value right after /configwinrmuser or /removewinrmuser becomes the account name.
        /// Any other unknown argument requests help. Example: "/ConfigWinRMUser dom\bob /all" gives
        /// actions 14 and the name "dom\bob", while in "/configwinrmuser a b" the b is flagged as
        /// unknown.
        /// </summary>
        private static bool ParseArgs(string[] args)
        {
            string prevArg = "";
            bool showHelp = false;

            foreach (string arg in args)
            {
                switch (arg.ToLower())
                {
                    case "/all":
                        actions |= ConfigAction.ActionConfigureWinRMUserForAllNamespaces;
                        break;
                    case "/configra":
                        actions |= ConfigAction.ActionConfigureRA;
                        break;
                    case "/configwinrm":
                        actions |= ConfigAction.ActionConfigureWinRM;
                        break;
                    case "/configwinrmuser":
                        actions |= ConfigAction.ActionConfigureWinRM | ConfigAction.ActionConfigureWinRMUser;
                        break;
                    case "/removewinrmuser":
                        actions |= ConfigAction.ActionConfigureWinRMRemoveUserFromAllNamespaces;
                        break;
                    default:
                        if ((prevArg == "/configwinrmuser") || (prevArg == "/removewinrmuser"))
                        {
                            if ((arg != "/configra") && (arg != "/configwinrm"))
                                UserOrGroupName = arg;
                        }
                        else
                            showHelp = true;
                        break;
                }
                // Stored lowercased so the default branch can compare it against the lowercase
                // switch names.
                prevArg = arg.ToLower();
            }

            // Success needs no unknown argument and at least one flag. /all alone passes this
            // test, although Main then runs no job and exits with 0.
            if (!showHelp && actions > 0)
            {
                return true;
            }

            ShowHelp();
            return false;
        }

        /// <summary>
        /// Each job runs only when its bit is set. The WinRM jobs receive whatever name was parsed,
        /// which is null when no value followed a user switch.
        /// </summary>
        static int Main(string[] args)
        {
            bool all = true;
            try
            {
                if (!Program.ParseArgs(args))
                {
                    return 1;
                }

                if ((actions & ConfigAction.ActionConfigureRA) == ConfigAction.ActionConfigureRA)
                {
                    if (!RAConfig.Configure())
                        all = false;
                }

                if ((actions & ConfigAction.ActionConfigureWinRM) == ConfigAction.ActionConfigureWinRM)
                {
                    if (!WinRMConfig.Configure(UserOrGroupName, IsUserNeedsTobeConfiguredForAllNamespaces()))
                        all = false;
                }

                if ((actions & ConfigAction.ActionConfigureWinRMRemoveUserFromAllNamespaces) == ConfigAction.ActionConfigureWinRMRemoveUserFromAllNamespaces)
                {
                    if (!WinRMConfig.RemoveWinrmUser(UserOrGroupName))
                        all = false;
                }
            }
            catch (Exception ex)
            {
                // An exception from any job ends the remaining jobs and is printed in full, stack
                // trace included.
                Console.WriteLine(ex);
                all = false;
            }

            if (!all)
                return 1;

            return 0;
        }

        /// <summary>
        /// True only when /all was given; Main passes the result to the WinRM job.
        /// </summary>
        private static bool IsUserNeedsTobeConfiguredForAllNamespaces()
        {
            if ((actions & ConfigAction.ActionConfigureWinRMUserForAllNamespaces) != ConfigAction.ActionConfigureWinRMUserForAllNamespaces)
                return false;

            return true;
        }

        /// <summary>
        /// Blocks on Console.ReadKey after printing, so an unattended run with bad arguments waits
        /// for input before exiting with code 1.
        /// </summary>
        private static void ShowHelp()
        {

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("\nUsage: ConfigRemoteMgmt.exe [ /configra ] [/configwinrm] " + Environment.NewLine + "\t\t [/configwinrmuser <domain\\username>] " + Environment.NewLine + "\t\t [/configwinrmuser <domain\\username> /all]");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Options:");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configra - configures remote assistance on the machine.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configwinrm - configures Windows Remote Management (WinRM) on the machine.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configwinrmuser <domain\\username> - configures Windows Remote Management (WinRM) on the machine and grants permissions to all Obrotro namespaces except actions namespace to an Active Directory security group, user, or computer account.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/configwinrmuser <domain\\username> /all - configures Windows Remote Management (WinRM) on the machine and grants permissions on all Obrotro namespaces to an Active Directory security group, user, or computer account.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("/removewinrmuser <domain\\username> - removes permissions on all Obrotro namespaces to an Active Directory security group, user, or computer account.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("Press any key to continue !!!");
            Console.WriteLine(sb.ToString());
            Console.ReadKey();

        }
    }
}
