using System;
using System.Reflection;
using System.IO;

namespace Obrotro.MSILogAnalyzer
{
    public class ConfigurationManagerHelper
    {
        /// <summary>
        /// Checks for the config file of the assembly.
        /// </summary>
        /// <returns>Boolean value whether assembly has config file or not.</returns>

        public bool Exists()
        {
            return Exists(Assembly.GetEntryAssembly());
        }

        /// <summary>
        /// Checks for the config file of the assembly.
        /// </summary>
        /// <param name="assembly">The assembly which needs to be checked.</param>
        /// <returns>Boolean value whether assembly has config file or not.</returns>
        public bool Exists(Assembly assembly)
        {
            // For example, C:\app\tool.exe is checked as C:\app\tool.exe.config.
            string configFileName = assembly.Location + ".config";
            return File.Exists(configFileName);
        }
    }
}
