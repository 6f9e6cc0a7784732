/*
 * Exposes the executing assembly's simple name, read once when the type initializes, as the tag
 * for every log line.
 */
using System.Reflection;

namespace Obrotro.VirtApp.Vda.Plugin
{
    public static class Globals
    {
        private static readonly string moduleName = Assembly.GetExecutingAssembly().GetName().Name;
        public static string ModuleName
        {
            get { return moduleName; }
        }
    }
}
