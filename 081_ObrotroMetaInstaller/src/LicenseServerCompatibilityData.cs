/*
 * Decides whether license checks let an upgrade go on, but only when upgrading the Server product
 * with a broker component installed. It runs LSCompCheck.exe from the executing assembly's folder
 * and reads the LSCompCheckResult.xml that the tool writes into the log folder. The result fills
 * the instance properties and the static InGracePeriod flag, and some flags are then overridden
 * for an aborted check, a grace period or a local license server. Failures are logged and leave
 * the values read so far, so the method returns false only when an express license is reported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml;

namespace Obrotro.MetaInstaller
{
    public class LicenseServerCompatibilityData
    {
        public bool SADateIncompatible { get; private set; }

        public bool LicenseServerCompatible { get; private set; }

        public string LicenseServerIncompatibleReason { get; private set; }

        public string LicenseServerAddress { get; private set; }

        public string LicenseServerPort { get; private set; }

        public bool LicensesCompatible { get; private set; }

        public string LicensesIncompatibleReason { get; private set; }

        public bool ExpressLicense { get; private set; }

        public string SADate { get; private set; }

        public static bool InGracePeriod { get; set; }

        /// <summary>
        /// These defaults describe a compatible result against a license server at the loopback
        /// address on port 27000. They stand whenever the check is skipped or fails before the file
        /// is read.
        /// </summary>
        public LicenseServerCompatibilityData()
        {
            LicenseServerCompatible = true;
            LicenseServerIncompatibleReason = string.Empty;
            LicenseServerAddress = "127.0.0.1";
            LicenseServerPort = "27000";
            LicensesCompatible = true;
            LicensesIncompatibleReason = string.Empty;
            SADate = Properties.Resources.UnknownSADate;
        }

        public bool CheckLicenseServerCompatibility()
        {
            // Both flags are reset on each call, so a skipped or failed check cannot report values
            // left by an earlier call.
            InGracePeriod = false;
            ExpressLicense = false;
            
            if (!InstallationEnvironment.Upgrading)
                return true;

            if (InstallationEnvironment.Manager.ProductName != ProductName.Server)
                return true;

            if (!ServerHelper.IsBrokerPresent)
                return true;

            try
            {
                //invoke LCCompCheck program
                var lsCmpCheck = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "LSCompCheck.exe");
                // The trailing backslash is trimmed and every backslash is doubled before quoting,
                // so a log path of C:\Logs\ is passed as /OutPath "C:\\Logs".
                var outputDir = Log.DefaultLogPath.TrimEnd('\\').Replace("\\", "\\\\");
                var argument = string.Format(CultureInfo.InvariantCulture, "/OutPath \"{0}\"", outputDir);

                Log.TraceMsg("Calling LSCompCheck.exe with arguments : {0}", argument);
                var retVal = CoreUtilities.RunProcessSync(lsCmpCheck, argument);
                // A nonzero exit code is logged and treated as compatible. The finally block still
                // runs on this return and on every other return inside the try.
                if (retVal != 0)
                {
                    Log.TraceErr("LicCompCheck failed and returned {0}", retVal);
                    CoreUtilities.AppendToFailedLogRegistry(Path.Combine(Log.DefaultLogPath, "LSCompCheck.log"));
                    return true;
                }

                //parse LSCompCheckResult.xml
                var checkResult = Path.Combine(Log.DefaultLogPath, "LSCompCheckResult.xml");
                var reader = new XmlTextReader(checkResult);
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // With a null resolver, the reader does not fetch external DTDs or entities that
                // the result file refers to.
                reader.XmlResolver = null;

                //read LSCompCheckResult
                //if value of aborted is True then check under express license
                //if express license from license server the value of UpgradeAbortReason property will not be empty
                //there will be no prompt for incompatibility
                reader.Read();
                // The first read is expected to land on a leading node, such as the XML
                // declaration, and the second on the LSCompCheck root. Since whitespace is
                // skipped, any other layout fails the name test and the method returns true.
                reader.Read();
                if (reader.Name != "LSCompCheck")
                {
                    Log.TraceMsg("LSCompoCheckResult.xml has an invalid structure");
                    CoreUtilities.AppendToFailedLogRegistry(checkResult);
                    return true;
                }
                
                //<LSCompCheck>
                reader.Read();
                
                //Server
                LicenseServerAddress = reader.ReadElementString("LicenseServerName");
                // These reads must follow the file's element order exactly. ReadElementString
                // throws XmlException when the current element has another name, and the catch
                // logs it while keeping the properties already set.
                LicenseServerPort = reader.ReadElementString("LicenseServerPort");
                // Only the exact text True counts as compatible; any other value, including
                // lower-case true, reads as false.
                LicenseServerCompatible = (reader.ReadElementString("LicenseServerCompatible") == "True");
                LicenseServerIncompatibleReason = reader.ReadElementString("LicenseServerIncompatibleReason");
                
                //License files
                LicensesCompatible = (reader.ReadElementString("LicensesCompatible") == "True");
                LicensesIncompatibleReason = reader.ReadElementString("LicensesIncompatibleReason");
                SADate = reader.ReadElementString("SADate");

                // Any non-empty UpgradeAbortReason marks an express license, which makes the
                // method return false whatever the overrides below do.
                ExpressLicense = !string.IsNullOrEmpty(reader.ReadElementString("UpgradeAbortReason"));
                InGracePeriod = (reader.ReadElementString("InGracePeriod") == "True");
                SADateIncompatible = (reader.ReadElementString("SADateInvalid") == "True");

                // An aborted check clears the server, license and SA date problems but leaves
                // ExpressLicense as read.
                if (reader.ReadElementString("Aborted") == "True")
                {
                    LicenseServerCompatible = LicensesCompatible = true;
                    SADateIncompatible = false;
                }

                // If we are operating in grace period, ignore license compatibility problem
                if (InGracePeriod)
                {
                    // The grace period clears only license and SA date problems; an incompatible
                    // license server still stands.
                    LicensesCompatible = true;
                    SADateIncompatible = false;
                }

                reader.Close();

                //No license compat check for local license server
                if ((InstallationEnvironment.Manager.GetComponent(typeof(Server.Components.LicenseServerComponent)).AVersionIsInstalled) && 
                    (string.Compare(IPGlobalProperties.GetIPGlobalProperties().HostName + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName, LicenseServerAddress, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    // This branch runs when the license server component is installed here and the
                    // reported server name equals this machine's host.domain name, compared
                    // ignoring case. The server then counts as compatible and the tool runs again
                    // with /UpgradedLS, and a nonzero exit from that run is only logged.
                    LicenseServerCompatible = true;

                    //Run LicCompCheck.exe with under Local license Server
                    retVal = CoreUtilities.RunProcessSync(lsCmpCheck, "/UpgradedLS");
                    if (retVal != 0)
                    {
                        Log.TraceErr("LicCompCheck /UpgradedLS failed and returned {0}", retVal);
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Error {0} while reading LSCompCheckResult.xml", e.Message);
                
                // Swallow the exception because license compatibility check is not critical
            }
            finally
            {
                // This runs on every exit from the try, so the tool's log and result file are both
                // added to the failed-log registry list.
                var logfile = Path.Combine(Log.DefaultLogPath, "LSCompCheck.log");
                var resultfile = Path.Combine(Log.DefaultLogPath, "LSCompCheckResult.xml");
                CoreUtilities.AppendToFailedLogRegistry(logfile);
                CoreUtilities.AppendToFailedLogRegistry(resultfile);
            }

            return !ExpressLicense;
        }
    }
}
