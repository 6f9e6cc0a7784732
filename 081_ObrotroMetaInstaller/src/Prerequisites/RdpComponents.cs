/*
 * Turns on Remote Desktop connections and the User Authentication requirement, and reports whether
 * they are already on. Install runs EnableSecureRemoteDesktop first and only then hands off to the
 * base Install. The static enable path first checks the registry. If connections are not yet
 * allowed, it calls two WMI helpers in the TerminalServices namespace and records the outcome as a
 * package event. Every helper catches and logs its own exceptions and returns false, so a failure
 * here never reaches the caller of Install.
 */
using System;
using System.Management;
using Obrotro.MetaInstaller.Analytics;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// RDP Components. This class enables RemoteDesktop and User Authentication.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class RdpComponents : InstallableComponent
    {
        #region Constants and Consts

        /// <summary>
        /// Registry.GetValue needs the full path including the hive name, unlike OpenSubKey on
        /// Registry.LocalMachine.
        /// </summary>
        private const string TerminalServerKey = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Terminal Server";
        /// <summary>
        /// RemoteDesktopAlreadyEnabled treats a value of 0 here as connections allowed; any other
        /// value counts as not enabled.
        /// </summary>
        private const string DenyTSConnectionValue = @"fDenyTSConnections";
        #endregion

        #region Properties

        public override string Name
        {
            get { return Properties.Resources.ComponentRdp; }
        }

        /// <summary>
        /// Overridden because this a pre-requiste
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost
        {
            get { return 37.7657d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0.006d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost
        {
            get { return 0d; }
        }

        /// <summary>
        /// Is the software installed - even if this version isn't?
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }

        public override bool AlreadyInstalled
        {
            // Not cached, so every read queries the registry again and reflects changes made by
            // EnableSecureRemoteDesktop.
            get { return RemoteDesktopAlreadyEnabled(); }
        }

        public RdpComponents(InstallationManager manager) : base(manager) {}
        #endregion
        
        public override void Install(InstallationContext context)
        {
            // EnableSecureRemoteDesktop swallows its own exceptions, so base.Install is reached
            // whether or not enabling succeeded.
            EnableSecureRemoteDesktop();
            base.Install(context);
        }

        /// <summary>
        /// Does nothing
        /// </summary>
        /// <param name="context"></param>
        public override void Remove(InstallationContext context) {}
        protected override void InitializeDependencies() { }

        #region Static Methods

        /// <summary>
        /// Enable 'Remote Desktop' and the 'User Authentication' requirement
        /// </summary>
        public static void EnableSecureRemoteDesktop()
        {
            // Opened before the try so that the catch block can close it with the exception
            // details.
            var pkgEvent = Session.Controller.NewPkgEvent("PRQcomFe", "enable",  nameof(RdpComponents));

            try
            {
                if (!RemoteDesktopAlreadyEnabled())
                {
                    // The && short-circuits, so User Authentication is only requested after
                    // SetAllowTSConnections has reported success on at least one instance.
                    if (EnableRemoteDesktop() && EnableUserAuthentication())
                    {
                        Log.TraceMsg("TSSettings: Enabled Remote Desktop connections.");
                        Session.Controller.ClosePkgEvent(pkgEvent, 0);
                    }
                }
                else
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, 0, "preinstalled");
                }
            }
            catch (Exception ex)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, ex.GetHashCode(), "exception:"+ex.Message);
                Log.TraceErr("TSSettings: Failed to enable Remote Desktop connections. {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Checks to see if Remote Desktop connections are already enabled
        /// </summary>
        /// <returns></returns>
        private static bool RemoteDesktopAlreadyEnabled()
        {
            var alreadyEnabled = false;
            try
            {
                // The default of 1 makes a missing value read as "not enabled". A missing key
                // makes GetValue return null, and a non-integer value fails the cast. Either
                // exception is caught below and the method returns false.
                alreadyEnabled = (int) Registry.GetValue(TerminalServerKey, DenyTSConnectionValue, 1) == 0;
            }
            catch (Exception ex)
            {
                Log.TraceErr("TSSettings: Failed to enable Remote Desktop connections. {0}", ex.ToString());
            }
            return alreadyEnabled;
        }
        /// <summary>
        /// Enables Remote Desktop connections irrespective of the state of the machine
        /// </summary>
        /// <returns></returns>
        private static bool EnableRemoteDesktop()
        {
            var enabled = false;
            try
            {
                // Win32_TerminalServiceSetting and Win32_TSGeneralSetting both live in this
                // namespace, not in plain root\cimv2.
                var scope = new ManagementScope(@"\root\cimv2\TerminalServices");
                var path = new ManagementPath("Win32_TerminalServiceSetting");

                using (var rdSetting = new ManagementClass(scope, path, null))
                {
                    // The result is true if any one instance reports success, even when others
                    // fail.
                    foreach (ManagementObject instance in rdSetting.GetInstances())
                    {
                        using (instance)
                        {
                            // The per-instance catch keeps one failing instance from stopping the
                            // loop over the rest.
                            try
                            {
                                var inParams = instance.GetMethodParameters("SetAllowTSConnections");
                                inParams["AllowTSConnections"] = 1;
                                // Also asks WMI to adjust the Remote Desktop firewall exception
                                // along with allowing connections.
                                inParams["ModifyFirewallException"] = 1;
                                var outParams = instance.InvokeMethod("SetAllowTSConnections", inParams, null);
                                // A ReturnValue of 0 is WMI's success code. The value is unboxed
                                // as uint, so a different boxed type would throw, and the inner
                                // catch would swallow that.
                                if ((outParams != null) && ((uint) outParams.Properties["ReturnValue"].Value == 0))
                                {
                                    enabled = true;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("TSSettings: Failed to enable Remote Desktop connections. {0}", ex.ToString());
            }
            return enabled;
        }

        /// <summary>
        /// Enables the User Authentication requirement on a given system
        /// </summary>
        /// <returns></returns>
        private static bool EnableUserAuthentication()
        {
            var enabled = false;
            try
            {
                var scope = new ManagementScope(@"\root\cimv2\TerminalServices");
                var path = new ManagementPath("Win32_TSGeneralSetting");

                using (var enumerator = new ManagementClass(scope, path, null))
                {
                    // Unlike EnableRemoteDesktop, there is no per-instance catch here. An
                    // exception on any instance ends the loop, and the result reflects only the
                    // instances processed before it.
                    foreach (ManagementObject instance in enumerator.GetInstances())
                    {
                        using (instance)
                        {
                            var inParams = instance.GetMethodParameters("SetUserAuthenticationRequired");
                            inParams["UserAuthenticationRequired"] = 1;
                            var outParams = instance.InvokeMethod("SetUserAuthenticationRequired", inParams, null);
                            // ReturnValue is checked for null before unboxing, because unboxing a
                            // null to uint would throw.
                            if ((outParams != null) && (outParams.Properties["ReturnValue"].Value != null) &&
                                ((uint) outParams.Properties["ReturnValue"].Value == 0))
                            {
                                enabled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("TSSettings: Failed to enable User Authentication for Remote Desktop connections. {0}",
                    ex.ToString());
            }
            return enabled;
        }

        #endregion
    }
}
