/*
 * Holds one settable path string, with no logic or checks.
 */
using System.IO;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    internal sealed class InstallerComponentPathResult
    {
        public string Path { get; set; }
    }
}
