/*
 * Names property value types: String 0, Integer 1, Array 2, Boolean 3, Date 4.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    public enum PropertyDataType
    {
        String = 0,
        Integer = 1,
        Array = 2,
        Boolean = 3,
        Date = 4
    }
}
