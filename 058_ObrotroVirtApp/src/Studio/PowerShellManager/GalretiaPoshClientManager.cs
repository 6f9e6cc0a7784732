/*
 * A class with only a private constructor, so no outside code can create it.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public class GalretiaPoshClientManager
    {
        private GalretiaPoshClientManager()
        {
        }
    }
}
