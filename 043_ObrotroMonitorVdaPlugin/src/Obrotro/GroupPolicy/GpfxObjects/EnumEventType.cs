/*
 * Event kinds with explicit values 0 through 4; None is zero.
 */
namespace Obrotro.GroupPolicy.GpfxObjects
{
    public enum EnumEventType
    {
        None = 0,
        Creation = 1,
        Deletion = 2,
        Operation = 3,
        Modification = 4
    }
}
