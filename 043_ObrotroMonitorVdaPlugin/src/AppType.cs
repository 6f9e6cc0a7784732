/*
 * Three application kinds, Local, Hosted and AppV; Local is the default.
 */
namespace Obrotro.Monitor.VdaPlugin
{
    public enum AppType
    {
        Local,
        Hosted,
        AppV
    }
}
