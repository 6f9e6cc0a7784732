/*
 * Wraps a module name that sinks put in front of each message, as "Name:message".
 */
namespace Obrotro.MSILogAnalyzer
{
    public class LogSourceModule
    {
        public LogSourceModule(string name)
        {
            this.ModuleName = name;
        }

        public string ModuleName { get; private set; }
    }
}
