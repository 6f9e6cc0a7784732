/*
 * Backed by uint, so the raw return value casts straight to these names.
 */
namespace Obrotro.Dmc.Vda.Common
{
    /// <summary>The results of WaitForSingleObject.</summary>
    public enum WaitForSingleObject_RetVal : uint
    {
        WAIT_OBJECT_0 = 0x00000000,
        WAIT_TIMEOUT = 0x00000102,
        WAIT_FAILED = 0xFFFFFFFF
    }
}
