using System;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using System.IO;
using System.Globalization;
using System.ServiceProcess;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// ConfigUtilites
    /// Common configuration utility functions 
    /// </summary>
    public static class ConfigUtilities
    {
        #region Private Constants

        /// <summary>
        /// Copy of terminal server key, for various settings
        /// </summary>
        private const string TERMINAL_SERVER_KEY = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

        /// <summary>
        /// Copy of remote assistance key, for various settings
        /// </summary>
        private const string REMOTE_ASSISTANCE_KEY = @"SYSTEM\CurrentControlSet\Control\Remote Assistance";

        /// <summary>
        /// Remote Assistance values written on enable: full control allowed, ticket expiry of 6
        /// with unit code 1, and encrypted-only tickets turned off (0).
        /// </summary>
        const int FALLOWFULLCONTROL = 1;
        const int MAXTICKETEXPIRY = 6;
        const int MAXTICKETEXPIRYUNITS = 1;
        const int CREATEENCRYPTEDONLYTICKETS = 0;

        /// <summary>
        /// Path to the StoreFront Agent Configuration tool
        /// </summary>
        private const string AgentConfigToolLocation = @"Virtual Desktop Components\BrokerAgentConfigurationTool";
        /// <summary>
        /// Path to the Agent Configuration Registry key, which will be used if present
        /// </summary>
        private const string RegKeyBrokerAgentConfigToolLocation = @"Software\Obrotro\Obrotro Virtual Desktop Agent";
        /// <summary>
        /// Name of the Agent Configuration Registry value, which will contain the location of the Agent config tool.
        /// </summary>
        private const string RegKeyBrokerAgentConfigToolLocationName = "ConfigToolLocation";
        /// <summary>
        /// The Agent Configuration Tool's executable name
        /// </summary>
        private const string AgentConfigToolName = @"AgentConfig.exe";

        /// <summary>
        /// Path to the ICA Configuration Config tool
        /// </summary>
        private const string IcaConfigToolLocation = @"Virtual Desktop Components\IcaConfigurationTool";
        /// <summary>
        /// Path to the IcaConfiguration Registry key, which will be used if present
        /// </summary>
        private const string RegKeyIcaConfigToolLocation32 = @"Software\Obrotro\ICAConfigTool";
        /// <summary>
        /// 32-bit view of the same key, read when the process detects a 64-bit system.
        /// </summary>
        private const string RegKeyIcaConfigToolLocation64 = @"Software\WoW6432Node\Obrotro\ICAConfigTool";
        /// <summary>
        /// Name of the IcaConfiguration Registry value, which will contain the location of the Ica config tool
        /// </summary>
        private const string RegKeyIcaConfigToolLocationName = "ConfigToolLocation";
        /// <summary>
        /// The IcaConfigConsole Configuration Tool's executable name
        /// </summary>
        private const string IcaConfigToolName = @"IcaConfigConsole.exe";

        
        #endregion Private Constants

        #region Client Install Methods
        /// <summary>
        /// Call to Enable/Disable Remote Assistance.
        /// </summary>
        /// <param name="bEnable">if set to <c>true</c> [b enable].</param>
        public static void ConfigureRemoteAssistance(bool bEnable)
        {
            RegistryKey key = null;
            try
            {

                //Vista and above don't use the Terminal Server\Services key,and use a new Remote Assistance key
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    key = Registry.LocalMachine.OpenSubKey(REMOTE_ASSISTANCE_KEY, true);
                }
                else // XP
                {
                    key = Registry.LocalMachine.OpenSubKey(TERMINAL_SERVER_KEY, true);
                }

                // A missing key is not an error: nothing is written and the method returns
                // silently.
                if (key != null)
                {
                    // The message names the Terminal Server key even when the Remote Assistance
                    // key was opened.
                    Log.TraceMsg("Opened reg key successfully: {0}", TERMINAL_SERVER_KEY);

                    //enable/disable
                    try
                    {
                        if (bEnable)
                        {
                            // fAllowToGetHelp is the switch the IsRemoteAssistanceEnabled property
                            // reads back.
                            key.SetValue("fAllowToGetHelp", FALLOWFULLCONTROL);
                            //each of the following are harmless if we're on XP indeed, but they aren't  set
                            key.SetValue("fAllowFullControl", FALLOWFULLCONTROL);
                            key.SetValue("MaxTicketExpiry", MAXTICKETEXPIRY);
                            key.SetValue("MaxTicketExpiryUnits", MAXTICKETEXPIRYUNITS);
                            key.SetValue("CreateEncryptedOnlyTickets", CREATEENCRYPTEDONLYTICKETS);

                            Log.TraceMsg("Remote Assistance successfully enabled.");
                        }
                        else
                        {
                            // Disabling clears only the switch; the other values stay as they
                            // were.
                            key.SetValue("fAllowToGetHelp", 0);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Error enabling/setting Remote Assistance key values {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                        // Rethrown so that the outer handler also logs it before it reaches the
                        // caller.
                        throw;
                    }
                }

            }
            catch (Exception e)
            {
                Log.TraceErr("Error opening/setting reg key {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

        }

        /// <summary>
        /// Gets a value indicating whether [is remote assistance enabled].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [is remote assistance enabled]; otherwise, <c>false</c>.
        /// </value>
        public static bool IsRemoteAssistanceEnabled
        {
            get
            {
                RegistryKey key = null;
                int isEnabled = 0;
                try
                {
                    //Vista and above don't use the Terminal Server\Services key,and use a new Remote Assistance key
                    if (Environment.OSVersion.Version.Major >= 6)
                    {
                        // Opened read-only, so checking the state needs no write access to the
                        // key.
                        key = Registry.LocalMachine.OpenSubKey(REMOTE_ASSISTANCE_KEY);
                    }
                    else //XP and below
                    {
                        key = Registry.LocalMachine.OpenSubKey(TERMINAL_SERVER_KEY);
                    }

                    // A missing key leaves isEnabled at 0, which reads as disabled.
                    if (key != null)
                    {
                        Log.TraceMsg("Opened reg key successfully: {0}", TERMINAL_SERVER_KEY);
                        try
                        {
                            // The cast throws if the value is missing or not a DWORD; that is
                            // logged and rethrown, not treated as disabled.
                            isEnabled = (Int32)(key.GetValue("fAllowToGetHelp"));
                        }
                        catch (Exception e)
                        {
                            Log.TraceErr("Error querying Remote Assistance key value {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                            throw;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Error opening/querying reg key {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                    throw;
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }

                // Only exactly 1 counts as enabled; any other number reads as disabled.
                return (isEnabled == 1);
            }
        }

        /// <summary>
        /// Call to Enable/Disable Remote Desktop Connection.
        /// </summary>
        /// <param name="bEnabled">if set to <c>true</c> [b enabled].</param>
        public static void ConfigureRemoteDesktop(bool bEnabled)
        {
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(TERMINAL_SERVER_KEY, true);
                if (key != null)
                {
                    Log.TraceMsg("Opened reg key successfully: {0}", TERMINAL_SERVER_KEY);

                    //enable/disable
                    try
                    {
                        if (bEnabled)
                        {
                            // fDenyTSConnections is a deny flag: 0 when bEnabled is true and 1
                            // when it is false.
                            key.SetValue("fDenyTSConnections", 0);

                        }
                        else
                        {
                            key.SetValue("fDenyTSConnections", 1);
                        }
                        // Logged after either branch, including when disabling.
                        Log.TraceMsg("Remote Desktop successfully enabled.");
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Error setting/enabling Remote Desktop key value {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Error opening/setting reg key {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is remote desktop enabled].
        /// </summary>
        /// <value><c>true</c> if [is remote desktop enabled]; otherwise, <c>false</c>.</value>
        public static bool IsRemoteDesktopEnabled
        {
            get
            {
                RegistryKey key = null;
                // A missing key leaves the deny flag at 1, which reads as disabled.
                int denyConnections = 1;
                try
                {
                    key = Registry.LocalMachine.OpenSubKey(TERMINAL_SERVER_KEY);
                    if (key != null)
                    {
                        Log.TraceMsg("Opened reg key successfully: {0}", TERMINAL_SERVER_KEY);
                        try
                        {
                            // As with Remote Assistance, a missing or non-DWORD value throws
                            // rather than reading as disabled.
                            denyConnections = (Int32)key.GetValue("fDenyTSConnections");
                        }
                        catch (Exception e)
                        {
                            Log.TraceErr("Error querying Remote Desktop key value {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                            throw;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Error opening/querying reg key {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                    throw;
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                // The result is true when the deny flag fDenyTSConnections equals 0.
                return (denyConnections == 0);
            }
        }

        /// <summary>
        /// Executes the ICA configuration tool.
        /// </summary>
        /// <param name="commandLineParams">The command line parameters.</param>
        /// <param name="useInstalledTool">Use Installed Tool if exists.</param>
        /// <exception cref="MetaInstallerException">Cannot find Ica Configuration file:</exception>
        public static void ExecuteIcaConfigurationTool(string commandLineParams, bool useInstalledTool)
        {
            // Create analytics package event
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent(BlockType.ICACfg, BlockAction.config, BlockName.IcaConfigTool);
            // The event stays marked failed unless the tool exits with 0.
            pkgEvent.Succeeded = false; // explicitly state that we start off as not successful

            // establish the expected default location
            string toolLocation = (string)RegistryUtilities.GetRegValue(InstallationEnvironment.IsX64()?RegKeyIcaConfigToolLocation64:RegKeyIcaConfigToolLocation32, RegKeyIcaConfigToolLocationName);

            // When useInstalledTool is false the registry path is not combined with the tool name,
            // so the File.Exists check that follows decides whether that raw registry value is
            // used or the media copy is.
            if (!String.IsNullOrEmpty(toolLocation) && useInstalledTool)
            {
                toolLocation = Path.Combine(toolLocation, IcaConfigToolName);
            }

            // Null or an absent file falls back to the copy on the installation media.
            if (!File.Exists(toolLocation))
            {
                toolLocation = Path.Combine(IcaConfigToolLocation, IcaConfigToolName);
                toolLocation = Path.Combine(InstallationEnvironment.CDRoot, toolLocation);
                
                Log.TraceMsg("ExecuteIcaConfigurationTool: toolLocation is " + toolLocation);
    
                if (!File.Exists(toolLocation))
                {
                    Log.TraceMsg("ExecuteIcaConfigurationTool: Cannot find Ica Configuration file: {0}", toolLocation);
                    // The analytics event is closed before throwing, so each path closes it
                    // exactly once.
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed path " + Path.GetFileName(toolLocation), false);
                    throw new FileNotFoundException("Cannot find Ica Configuration file:" + toolLocation);
                }
            }

            try
            {
                // Runs synchronously; the exit code is recorded on the event before it is checked.
                int returnVal = pkgEvent.ReturnCode = CoreUtilities.RunProcessSync(toolLocation, commandLineParams);

                Log.TraceMsg("ExecuteIcaConfigurationTool: returnVal {0}", returnVal);

                if (returnVal != 0)
                {
                    String message = "Config tool " + Path.GetFileName(toolLocation) + " failed with error code " + returnVal;
                    Log.TraceErr(message);

                    string exceptionMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ConfigToolFailed, toolLocation,returnVal);
                    
                    // close off the PkgEvent reporting the error
                    Session.Controller.ClosePkgEvent(pkgEvent, returnVal, message, false);
                    // If failure bubble up exception
                    throw new MetaInstallerException(exceptionMessage, IcaConfigToolName, commandLineParams, returnVal, "Configuration tool return an error");
                }
                else
                {
                    // Indicate the event was successful
                    pkgEvent.Succeeded = true;
                    // Only a zero exit code closes the event as successful.
                    Session.Controller.ClosePkgEvent(pkgEvent, returnVal, "success", true);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to start process {0}", e.Message);
                // An HResult of zero gives no useful code, so the exception's hash code is
                // reported in its place.
                if (0 != e.HResult)
                {
                    // The MetaInstallerException thrown above for a nonzero exit is also caught
                    // here, so its event gets closed a second time.
                    Session.Controller.ClosePkgEvent(pkgEvent, e.HResult, "exception: " + e.Message, false);
                }
                else
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, e.GetHashCode(), "exchash: " + e.Message, false);
                }
                // Every failure, including a nonzero exit, still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Executes the Broker Agent configuration tool.
        /// </summary>
        /// <param name="commandLineParams">The command line parameters.</param>
        /// <exception cref="MetaInstallerException">Cannot find Broker Agent Configuration file:</exception>
        public static void ExecuteBrokerAgentConfigurationTool(string commandLineParams)
        {
            // Create analytics package event
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent(BlockType.MSICfgBA, BlockAction.config, BlockName.BrokerAgent);
            pkgEvent.Succeeded = false; // explicitly state that we start off as not successful

            // Unlike the ICA tool, the installed location is always preferred when the registry
            // value exists.
            string toolLocation = (string)RegistryUtilities.GetRegValue(RegKeyBrokerAgentConfigToolLocation, RegKeyBrokerAgentConfigToolLocationName);

            if (!String.IsNullOrEmpty(toolLocation))
            {
                toolLocation = Path.Combine(toolLocation, AgentConfigToolName);
            }

            // A missing registry value or file falls back to the copy on the installation media.
            if (!File.Exists(toolLocation))
            {
                toolLocation = Path.Combine(AgentConfigToolLocation, AgentConfigToolName);
                toolLocation = Path.Combine(InstallationEnvironment.CDRoot, toolLocation);

                Log.TraceMsg("ExecuteBrokerAgentConfigurationTool: toolLocation is " + toolLocation);

                if (!File.Exists(toolLocation))
                {
                    Log.TraceMsg("ExecuteBrokerAgentConfigurationTool: Cannot find Broker Agent Configuration file: {0}", toolLocation);
                    // The analytics event is closed before throwing, so the failure is recorded
                    // even though no tool ran.
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed path " + Path.GetFileName(toolLocation), false);
                    throw new FileNotFoundException("Cannot find Broker Agent Configuration file:" + toolLocation);
                }
            }

            try
            {
                // Runs synchronously; the exit code is recorded on the event before it is checked.
                int returnVal = pkgEvent.ReturnCode = CoreUtilities.RunProcessSync(toolLocation, commandLineParams);

                Log.TraceMsg("ExecuteBrokerAgentConfigurationTool: returnVal {0}", returnVal);

                if (returnVal != 0)
                {
                    String message = "Configuration tool " + Path.GetFileName(toolLocation) + " failed with error code " + returnVal;
                    Log.TraceErr(message);

                    string exceptionMessage = string.Format(
                        CultureInfo.CurrentCulture, 
                        Properties.Resources.ConfigToolFailed, 
                        toolLocation, 
                        returnVal);

                    // close off the PkgEvent reporting the error
                    Session.Controller.ClosePkgEvent(pkgEvent, returnVal, message, false);
                    // If failure bubble up exception
                    throw new MetaInstallerException(exceptionMessage, AgentConfigToolName, commandLineParams, returnVal, "Configuration tool return an error");
                }
                else
                {
                    // Indicate the event was successful
                    pkgEvent.Succeeded = true;
                    // Only a zero exit code closes the event as successful.
                    Session.Controller.ClosePkgEvent(pkgEvent, returnVal, "success", true);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to start process {0}", e.Message);
                // An HResult of zero gives no useful code, so the exception's hash code is
                // reported in its place.
                if (0 != e.HResult)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, e.HResult, "exception: " + e.Message, false);
                }
                else
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, e.GetHashCode(), "exchash: " + e.Message, false);
                }
                // Every failure, including a nonzero exit, still reaches the caller.
                throw;
            }
        }

        #endregion Client Install methods
    } //ConfigUtilities class
} //Obrotro.MetaInstaller namespace
