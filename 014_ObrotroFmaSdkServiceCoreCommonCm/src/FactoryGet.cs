namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
    /// <summary>The common get operations that CommonGetSchemas serves, by name.</summary>
    public static class FactoryGet
    {
        public const string GetService = nameof(GetService);

        public const string GetTask = nameof(GetTask);

        public const string GetServiceConfigurationData = nameof(GetServiceConfigurationData);
    }
}
