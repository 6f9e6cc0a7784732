/*
 * Declares an abstraction over the registry: six root keys exposed as IRegistryKey, plus get and
 * set calls that name a key path and a value in it, one set overload taking an explicit value
 * kind.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using Microsoft.Win32;

    public interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey LocalMachine { get; }
        IRegistryKey PerformanceData { get; }
        IRegistryKey Users { get; }

        object GetValue(string keyName, string valueName, object defaultValue);

        void SetValue(string keyName, string valueName, object value);

        void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind);
    }
}
