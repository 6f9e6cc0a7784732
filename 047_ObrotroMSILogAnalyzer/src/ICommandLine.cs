/*
 * Handles a program's command-line arguments through one Process call.
 */
namespace Obrotro.MSILogAnalyzer
{
    public interface ICommandLine
    {
        void Process(string[] args);
    }
}
