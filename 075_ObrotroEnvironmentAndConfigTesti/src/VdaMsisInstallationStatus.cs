/*
 * Prints to the console the installed version of each MSI-backed component in the VDA product's
 * XDS and RDS component groups, or a not-installed message for each one missing. Main handles the
 * help switches, then calls ListVdaMsiVersionNumbers and turns an exception from it into exit code
 * 1. The listing method first registers its InstallationManager in InstallationEnvironment.Manager
 * and only then builds the component groups from it. Exceptions inside the listing loops are
 * caught and printed there, so Main's handler only sees failures from creating the manager,
 * registering it or writing the first trace line.
 */
namespace Obrotro.EnvironmentAndConfigTesting.VdaMsiInstallationStatus
{
    using System;
    using System.Collections.ObjectModel;
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Vda.ComponentGroups;

    class VdaMsisInstallationStatus
    {
        #region ExitCode

        /// <summary>
        /// The numeric values are what Main returns as the process exit code.
        /// </summary>
        private enum ExitCode
        {
            Success = 0,
            Failure = 1,
        }

        #endregion

        #region Main

        static int Main(string[] args)
        {
            // Only the first argument is checked, and the comparison is case-sensitive, so "/HELP"
            // or any other argument falls through to the listing.
            if (args.Length >= 1)
            {
                if (args[0].Equals("/?") || args[0].Equals("/help"))
                {
                    Console.WriteLine(Strings.HelpTextLine1);
                    Console.WriteLine(Strings.HelpTextLine2);
                    Console.WriteLine(Strings.HelpTextLine3);
                    Console.WriteLine(Strings.HelpTextLine4);
                    return (int)ExitCode.Success;
                }
            }
            try
            {
                ListVdaMsiVersionNumbers();
            }
            catch (Exception ex)
            {
                // Failures are written through Log tracing rather than to the console.
                Log.TraceMsg("Could not generate text file containing version numbers of the VDA components");
                Log.TraceMsg(ex.ToString());
                return (int)ExitCode.Failure;
            }
            
            return (int)ExitCode.Success;
        }
        #endregion

        #region ListVdaMsiVersionNumbers
        public static void ListVdaMsiVersionNumbers()
        {
            // Create the installation manager for the Virtual Desktop Agent.
            InstallationManager im = new InstallationManager(ProductName.Vda, new Collection<ProductMsiInfo>());

            // Since the installationmanager cant be created without the dependency of UI and MSI, we need to set the Installation Environment
            InstallationEnvironment.Manager = im;

            Log.TraceMsg("********************Installation Status of VDA Components********************");

            try
            {
                string productCode;
                // The same context value, zero, is passed for every product lookup in both loops.
                uint context = 0;
                // Components that are not MsiComponent instances are skipped and produce no output
                // line.
                foreach (IInstallableComponent component in new XdsComponentGroup(im).Components)
                {
                    if (component is MsiComponent)
                    {
                        // Get the Product Code of the installed component, if it is installed 
                        if (!string.IsNullOrEmpty(productCode = Msi.EnumRelatedProducts((component as MsiComponent).UpgradeCode, context)))
                        {
                            MsiVersion YamahaVersion;
                            Msi.GetInstalledProductVersion(productCode, out YamahaVersion);
                            string fileVerString = YamahaVersion.ToString();
                            // Each output line has the form of the component name, a space, then
                            // the version text.
                            Console.Write(component.Name + " ");
                            Console.WriteLine(fileVerString);
                        }
                        else
                        {
                            Console.Write(component.Name + " ");
                            Console.WriteLine(Strings.NotInstalled);
                        }
                    }
                }
                // Same steps as the XDS loop, so all XDS lines are printed before any RDS line.
                foreach (IInstallableComponent component in new RdsComponentGroup(im).Components)
                {
                    if (component is MsiComponent)
                    {
                        // Get the Product Code of the installed component, if it is installed 
                        if (!string.IsNullOrEmpty(productCode = Msi.EnumRelatedProducts((component as MsiComponent).UpgradeCode, context)))
                        {
                            MsiVersion YamahaVersion;
                            Msi.GetInstalledProductVersion(productCode, out YamahaVersion);
                            string fileVerString = YamahaVersion.ToString();
                            Console.Write(component.Name + " ");
                            Console.WriteLine(fileVerString);
                        }
                        else
                        {
                            Console.Write(component.Name + " ");
                            Console.WriteLine(Strings.NotInstalled);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here stops all remaining components, and because it is not rethrown
                // Main still returns Success.
                Console.WriteLine("EXCEPTION: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
        #endregion
    }
}
