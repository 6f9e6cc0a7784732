/*
 * Combinable bit flags choosing which key changes end a change wait.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System;

    [Flags]
    public enum RegistryNotifyFilters
    {
        NameChange = 1,
        AttributeChange = 2,
        ValueChange = 4,
        SecurityChange = 8,
    }
}
