/*
 * Declares no named values, so any value is a cast integer.
 */
namespace Obrotro.Console.Common
{
    public enum ForestProperty
    {
    }
}
