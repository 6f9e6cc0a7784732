using System.Reflection;

namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// Class to store all global static variables
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Module name for logging
        /// </summary>
        private static readonly string moduleName = Assembly.GetExecutingAssembly().GetName().Name;
        /// <summary>
        /// Defines the module name for logging into Studio generated log.
        /// </summary>
        /// <value>The module name.</value>
        public static string ModuleName
        {
            get
            {
                // Evaluated once at type load from the executing assembly's name, so every log
                // line is tagged with this assembly's name, not the host process's.
                return moduleName;
            }
        }
    }
}
/*********************** End of File ************************/
