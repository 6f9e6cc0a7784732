/*
 * Members take values 0 to 8 in order, so None is 0 and is the default, and LastSessionAverage is
 * 8.
 */
namespace Obrotro.Monitor.Model.Enums
{
    // User object logon breakdown types.
    public enum LogOnBreakdownType
    {
        None,
        UsersLastSession,
        UsersSessionAverage,
        DesktopGroupAverage,
        LogOnBreakdown,
        LastSession,
        UserAverage,
        GroupAverage,
        LastSessionAverage,
    }
}
