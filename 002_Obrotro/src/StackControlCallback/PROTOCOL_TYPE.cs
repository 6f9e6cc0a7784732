/*
 * TypeIdentifier lets this interop enum be treated as equivalent across assemblies; values run 0
 * to 2.
 */
using System.Runtime.InteropServices;

namespace Obrotro.StackControlCallback
{
    [TypeIdentifier("0C860399-91FC-47E1-9C16-F42FB139A7EB", "Obrotro.StackControlCallback.PROTOCOL_TYPE")]
    public enum PROTOCOL_TYPE
    {
        PROTOCOL_TYPE_CONSOLE,
        PROTOCOL_TYPE_ICA,
        PROTOCOL_TYPE_RDP
    }
}
