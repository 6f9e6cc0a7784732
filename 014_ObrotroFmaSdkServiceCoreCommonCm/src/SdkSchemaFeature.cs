/*
 * Enumerates the schema feature areas, from configuration data to workflow, with the default
 * values zero through seven.
 */
using Obrotro.Fma.Sdk.ServiceCore;
namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    public enum SdkSchemaFeature
    {
        ConfigurationData,
        DataStore,
        MultipleDataStore,
        Management,
        Registration,
        Task,
        Activity,
        Workflow
    }
}
