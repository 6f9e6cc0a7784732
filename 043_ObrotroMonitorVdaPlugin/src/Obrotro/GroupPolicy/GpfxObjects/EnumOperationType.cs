/*
 * Two operation kinds with explicit values: Timer 0, Event 1.
 */
namespace Obrotro.GroupPolicy.GpfxObjects
{
    public enum EnumOperationType
    {
        Timer = 0,
        Event = 1
    }
}
