/*
 * An enumeration with no named members; only cast integers occur.
 */
namespace Obrotro.Console.Common
{
    public enum DomainProperty
    {
    }
}
