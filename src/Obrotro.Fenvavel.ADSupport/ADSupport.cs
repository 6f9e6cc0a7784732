namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>Creates the farm providers: the directory's, or one over a list of DDCs.</summary>
    public static class ADSupport
    {
        public static IADSupportProvider CreateProvider()
        {
            return new DirectoryProvider();
        }

        public static IADSupportProvider CreateVdaRegistryBasedProvider()
        {
            return new VdaRegistryBasedProvider();
        }
    }
}
