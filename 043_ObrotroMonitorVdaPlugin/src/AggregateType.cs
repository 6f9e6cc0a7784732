/*
 * Lists aggregation kinds: None, Average, Count, Maximum, Minimum, Sum, First, Last.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    public enum AggregateType
    {
        None,
        Average,
        Count,
        Maximum,
        Minimum,
        Sum,
        First,
        Last
    }
}
