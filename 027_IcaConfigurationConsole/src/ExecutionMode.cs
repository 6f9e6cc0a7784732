/*
 * Seven modes a run can take, Configure through ConfigureUpsServer, valued 0 to 6 in order.
 */
namespace Obrotro.Ica.Tools.IcaConfiguration
{
    public enum ExecutionMode
    {
        Configure,
        Reconfigure,
        DumpConfiguration,
        Upgrade,
        Cleanup,
        PreCleanup,
        ConfigureUpsServer,
    }
}
